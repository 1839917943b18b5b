namespace ZaldeTec.Database.Models.Enums;

/// <summary>
/// Доступные для просмотра страницы администраторам
/// </summary>
public enum AdminPageType
{
    /// <summary>
    /// Все страницы, которые имеют отношение к пользователям и их правам (пользователи, группы, лицензии и т.д.)
    /// </summary>
    Users = 1,

    /// <summary>
    /// Все страницы, которые имеют отношение к группам пользователей
    /// </summary>
    Groups = 2,

    /// <summary>
    /// Все страницы, которые имеют отношение к лицензированию
    /// </summary>
    Licenses = 3,

    /// <summary>
    /// Все страницы, которые имеют отношение к лицензированию на pro приложение
    /// </summary>
    LicensesPro = 4,

    /// <summary>
    /// Все страницы, которые имеют отношение к лицензированию на base приложение
    /// </summary>
    LicensesBase = 5,

    /// <summary>
    /// Every member has an explicit number, so moving lines does not change the values. Append new
    /// pages after 23 and leave the existing numbers as they are.
    /// </summary>
    DirectoryManagement = 6,
    Shared = 7,
    Logs = 8,
    Settings = 9,
    SecurityRules = 10,
    AdminSecurityRules = 11,
    ModifiersAudit = 12,
    RlsOmit = 13,
    UserConnector = 14,
    UsefulLinks = 15,
    EmailReports = 16,
    ImportExport = 17,
    LicensesRules = 18,
    Applications = 19,
    GeoServers = 20,
    SpecialAPI = 21,
    Themes = 22,
    ExperimentalFeatures = 23,

    /// <summary>
    /// The API documentation page; every admin may read it, whatever the rules.
    /// </summary>
    View_Documentation = 24,

    /// <summary>
    /// Information security settings (the current-is-settings page).
    /// </summary>
    UserSecuritySettings = 25,

    /// <summary>
    /// Resource attributes and the modifiers of resources, read by the rule editors.
    /// </summary>
    ResourceAttribute = 26,
    ResourceAttributeModifiers = 27,

    /// <summary>
    /// The links between applications and the modules available to them.
    /// </summary>
    AvailableModuleLinks = 28,

    /// <summary>
    /// The useful settings (login page, slider, ads).
    /// </summary>
    UsefulSettings = 29
}
