/*
 * Wraps IStringLocalizer lookups so that a missing resource is reported as a miss rather than
 * returned as text, and tries several localizers in order.
 */
using Microsoft.Extensions.Localization;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class IStringLocalizerExtensions
{
    public static bool TryGetString(
        this IStringLocalizer stringLocalizer,
        string name,
        out string stringValue,
        params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(stringLocalizer);
        // A null, empty or whitespace name throws before any lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        stringValue = null!;
        bool result = false;
        // The indexer formats the resource with the arguments. When ResourceNotFound is set,
        // stringValue stays null and the method returns false.
        LocalizedString localizedString = stringLocalizer[name, arguments];
        if (!localizedString.ResourceNotFound)
        {
            stringValue = localizedString.ToString();
            result = true;
        }

        return result;
    }

    public static string GetFirstStringOrDefault(
        this IEnumerable<IStringLocalizer> stringLocalizers,
        string name,
        string? overrideDefaultString = null,
        params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(stringLocalizers);

        string result = null!;

        foreach (IStringLocalizer stringLocalizer in stringLocalizers)
        {
            // The first localizer that has the name wins. Each miss resets result to null, so only
            // a hit survives the loop.
            if (stringLocalizer.TryGetString(name, out result, arguments))
            {
                break;
            }
        }

        // The fallback order is the override string, then the name itself; with no localizers, the
        // name is returned unless an override is given.
        result ??= overrideDefaultString ?? name;

        return result;
    }
}
