/*
 * Looks up localized strings and reports whether the resource exists. The second method asks
 * several localizers in turn and falls back to a default text.
 */
using Microsoft.Extensions.Localization;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class IStringLocalizerExtensions
{
    public static bool TryGetString(this IStringLocalizer stringLocalizer, string name, out string stringValue, params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(stringLocalizer);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        stringValue = null;

        bool isFound = false;
        // The arguments are passed to the localizer's indexer, which formats them into the string.
        var localizedString = stringLocalizer[name, arguments];
        if (!localizedString.ResourceNotFound)
        {
            // On a miss stringValue stays null, which is how the caller below detects that nothing
            // was found.
            stringValue = localizedString.ToString();
            isFound = true;
        }

        return isFound;
    }

    /// <summary>
    /// Получает первый попавшийся ключ из стока локалайзеров.
    /// </summary>
    public static string GetFirstStringOrDefault(this IEnumerable<IStringLocalizer> stringLocalizers, string name, string overrideDefaultString = null, params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(stringLocalizers);
        string stringValue = null;

        // The first localizer that has the key wins, so their order sets priority. The name is
        // validated only inside TryGetString, that is, only when at least one localizer is
        // present.
        foreach (var stringLocalizer in stringLocalizers)
        {
            if (stringLocalizer.TryGetString(name, out stringValue, arguments))
            {
                break;
            }
        }

        if (stringValue == null)
        {
            // Falls back to overrideDefaultString when it is given, and otherwise to the key name
            // itself.
            stringValue = overrideDefaultString != null ? overrideDefaultString : name;
        }

        return stringValue;
    }
}
