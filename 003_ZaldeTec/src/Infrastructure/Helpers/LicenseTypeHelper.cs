using QLicenseCore;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// Хелпер для работы с типами лицензии.
/// </summary>
public static class LicenseTypeHelper
{
    /// <summary>
    /// Получить типы лицензии, которые можно установить для пользователя
    /// </summary>
    /// <returns>Типы лицензии</returns>
    public static List<BILicenseTypes> GetLicenseUsageTypes() => new()
    {
        BILicenseTypes.Analyst,
        BILicenseTypes.Pro,
        BILicenseTypes.ExternalUser,
    };

    /// <summary>
    /// Получить названия типов аналитика/про
    /// </summary>
    /// <returns>Типы лицензии</returns>
    public static List<BILicenseTypes> GetAnalystAndProLicenseTypes() => new()
    {
        BILicenseTypes.Analyst,
        BILicenseTypes.Pro
    };

    /// <summary>
    /// Получить все доступные типы лицензии
    /// </summary>
    /// <returns>Типы лицензии</returns>
    public static List<BILicenseTypes> GetAllLicenseTypes() => new()
    {
        BILicenseTypes.Analyst,
        BILicenseTypes.Pro,
        BILicenseTypes.ExternalUser,
        BILicenseTypes.Anonymous,
    };

    /// <summary>
    /// Case-insensitive substring match on the description or member name. A null searchText
    /// throws, and an empty one keeps every item.
    /// </summary>
    public static List<BILicenseTypes> ApplySearchFilter(this List<BILicenseTypes> bILicenseTypes, string searchText) => bILicenseTypes
        .Where(x => x.GetEnumDescriptionOrName().ToLower().Contains(searchText.ToLower()))
        .ToList();
}
