/*
 * Builds a config validation error text by putting the quoted config name before the given
 * message.
 */
namespace ZaldeTec.Core.Infrastructure.Helpers;

public static class SettingsHelper
{
    public static string CreateFailureMessage(string configName, string message)
    {
        return "Error validation the config '" + configName + "'. " + message;
    }
}
