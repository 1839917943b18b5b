/*
 * Returns the entry assembly's informational version without any build metadata after a plus sign,
 * so 1.2.3+abc gives 1.2.3. A missing or empty result throws.
 */
using System.Reflection;

namespace ZaldeTec.Infrastructure.Helpers;

public static class AppHelper
{
    public static string GetAppVersion()
    {
        string? version = Assembly
            .GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        
        ArgumentException.ThrowIfNullOrEmpty(version);

        if (version.Contains('+'))
        {
            version = version.Split('+').First();
        }
        
        ArgumentException.ThrowIfNullOrEmpty(version);
        
        return version;
    }
}
