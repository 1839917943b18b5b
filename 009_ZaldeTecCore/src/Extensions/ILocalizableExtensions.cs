using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Core.Extensions;

public static class ILocalizableExtensions
{
    /// <summary>
    /// Получить локализованное сообщение из переданного списка локализаторов или сообщение по умолчанию, если
    /// переданный список локализаторов не содержит локализованного ресурса по переданному ключу локализации в
    /// <see cref="ILocalizable.LocalizationKey"/>.
    /// </summary>
    /// <param name="localizable">Локализуемый объект</param>
    /// <param name="stringLocalizers">Локализаторы, которые необходимо проверить на наличие ключа локализации в
    /// <see cref="ILocalizable.LocalizationKey"/></param>
    /// <returns>Найденная строка или строка / ключ локализации по умолчанию</returns>
    /// <exception cref="ArgumentNullException">Если был передан <paramref name="localizable"/> =
    /// <see langword="null"/></exception>
    public static string? GetMessageOrDefault(this ILocalizable localizable, params IStringLocalizer[] stringLocalizers)
    {
        // Only the localizable is checked. With no localizers passed, params gives an empty array
        // rather than null.
        ArgumentNullException.ThrowIfNull(localizable);
        // The lookup key comes from the localizable itself, so every localizer is queried with the
        // same key.
        return stringLocalizers.GetFirstStringOrDefault(localizable.LocalizationKey);
    }

}
