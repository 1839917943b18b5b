/*
 * Looks up an ILocalizable's LocalizationKey in each given localizer in order. If none has it,
 * including when no localizers are passed, the key itself is returned.
 */
using Microsoft.Extensions.Localization;

using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Core.Extensions;

public static class ILocalizableExtensions
{
    public static string GetMessageOrDefault(this ILocalizable localizable,
        params IStringLocalizer[] stringLocalizers)
    {
        ArgumentNullException.ThrowIfNull(localizable);

        string message = stringLocalizers.GetFirstStringOrDefault(localizable.LocalizationKey);

        return message;
    }
}
