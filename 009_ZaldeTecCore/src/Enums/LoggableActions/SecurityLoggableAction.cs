using System.ComponentModel;

namespace ZaldeTec.Core.Enums.LoggableActions;
public enum SecurityLoggableAction
{
    /// <summary>
    /// User created
    /// </summary>
    [Description("User created")]
    UserCreated = 0,

    /// <summary>
    /// For local users - attribute change
    /// </summary>
    [Description("User edited (local)")]
    UserEdited,

    /// <summary>
    /// For local users - deleting users
    /// </summary>
    [Description("User deleted (local)")]
    UserDeleted,

    /// <summary>
    /// For users from AD - adding/deleting users from external services from databases
    /// </summary>
    [Description("New users imported from AD")]
    NewUsersImportedFromAD,

    /// <summary>
    /// For users from the AD - user record update
    /// </summary>
    [Description("Users updated from AD")]
    UsersUpdatedFromAD,


    /// <summary>
    /// For users from AD - user deleted from ZALDETEC
    /// </summary>
    [Description("User deleted (AD)")]
    UserDeletedAD,

    /// <summary>
    /// User’s password changed by administrator
    /// </summary>
    [Description("User’s password changed by administrator")]
    UserPasswordChangedByAdministrator,

    /// <summary>
    /// User changed password
    /// </summary>
    [Description("User changed password")]
    UserChangedPassword,


    /// <summary>
    /// For groups from local users - creating a group
    /// </summary>
    [Description("Group created (local)")]
    GroupCreated,

    /// <summary>
    /// For groups from local users - attribute change
    /// </summary>
    [Description("Group edited (local)")]
    GroupEdited,

    /// <summary>
    /// For groups from local users - deleting
    /// </summary>
    [Description("Group deleted (local)")]
    GroupDeleted,

    /// <summary>
    /// For groups from users from AD - group created
    /// </summary>
    [Description("Group created (AD)")]
    GroupCreatedAD,

    /// <summary>
    /// For groups from users from AD - group record update
    /// </summary>
    [Description("Group edited (AD)")]  
    GroupEditedAD,

    /// <summary>
    /// For groups from users from AD - group deleted from ZALDETEC
    /// </summary>
    [Description("Group deleted (AD)")]
    GroupDeletedAD,

    /// <summary>
    /// License uploaded
    /// </summary>
    [Description("License uploaded")]
    LicenceUploaded,


    /// <summary>
    /// Pro licence(s) allocated
    /// </summary>
    [Description("Pro licence(s) allocated")]
    ProLicencesAllocated,

    /// <summary>
    /// Pro licence(s) revoked
    /// </summary>
    [Description("Pro licence(s) revoked")]
    ProLicencesRevoked,

    /// <summary>
    /// Base licence(s) allocated
    /// </summary>
    [Description("Base licence(s) allocated")]
    BaseLicencesAllocated,

    /// <summary>
    /// Base licence(s) revoked
    /// </summary>
    [Description("Base licence(s) revoked")]
    BaseLicencesRevoked,

    /// <summary>
    /// Directory created
    /// </summary>
    [Description("Directory created")]
    DirectoryCreated,

    /// <summary>
    /// Applications exported
    /// </summary>
    [Description("Applications exported")]
    ApplicationsExported,

    /// <summary>
    /// Applications imported
    /// </summary>
    [Description("Applications imported")]
    ApplicationsImported,

    /// <summary>
    /// LDAP connection created
    /// </summary>
    [Description("LDAP connection created")]
    LdapConnectionCreated,

    /// <summary>
    /// Password policy set
    /// </summary>
    [Description("Password policy set")]
    PasswordPolicySet,

    /// <summary>
    /// Logs lifetime set
    /// </summary>
    [Description("Logs lifetime set")]
    LogsLifetimeSet,

    /// <summary>
    /// SSO enabled
    /// </summary>
    [Description("SSO enabled")]
    SSOEnabled,

    /// <summary>
    /// SSO disabled
    /// </summary>
    [Description("SSO disabled")]
    SSODisabled,

    /// <summary>
    /// Maps URL set
    /// </summary>
    [Description("Maps URL set")]
    MapsURLSet,

    /// <summary>
    /// Failed login restriction settings set
    /// </summary>
    [Description("Failed login restriction settings")]
    FailedLoginRestrictionSettingsSet,

    /// <summary>
    /// Token settings set
    /// </summary>
    [Description("Token settings set")]
    TokenSettingsSet,

    /// <summary>
    /// Security rule created
    /// </summary>
    [Description("Security rule created")]
    SecurityRuleCreated,

    /// <summary>
    /// Security rule edited
    /// </summary>
    [Description("Security rule edited")]
    SecurityRuleEdited,

    /// <summary>
    /// Security rule deleted
    /// </summary>
    [Description("Security rule deleted")]
    SecurityRuleDeleted,

    /// <summary>
    /// Appsettings.json file edited
    /// </summary>
    [Description("Appsettings.json file edited")]
    AppsettingsJsonFileEdited,

    /// <summary>
    /// Data sources exported
    /// </summary>
    [Description("Data sources exported")]
    DataSourcesExported,

    /// <summary>
    /// Data sources imported
    /// </summary>
    [Description("Data sources imported")]
    DataSourcesImported,

    /// <summary>
    /// Data sets exported
    /// </summary>
    [Description("Data sets exported")]
    DataSetsExported,

    /// <summary>
    /// Data sets imported
    /// </summary>
    [Description("Data sets imported")]
    DataSetsImported,

    /// <summary>
    /// Login
    /// </summary>
    [Description("Login")]
    Login,

    /// <summary>
    /// Logout
    /// </summary>
    [Description("Logout")]
    Logout,

    /// <summary>
    /// Audit records were deleted
    /// </summary>
    [Description("Audit records were deleted")]
    AuditRecordsDeleted,

    /// <summary>
    /// Chat GPT settings set
    /// </summary>
    [Description("Chat GPT settings set")]
    ChatGptSettingsSet,

    /// <summary>
    /// SMTP settings set
    /// </summary>
    [Description("SMTP settings set")]
    SmtpSettingsSet,

    /// <summary>
    /// Internal storage EVVIVIO settings set
    /// </summary>
    [Description("Internal storage EVVIVIO settings set")]
    InternalStorageEvvivioSet,

    /// <summary>
    /// Login page settings set
    /// </summary>
    [Description("Login page settings set")]
    LoginPageSettingsSet,


    /// <summary>
    /// Табличные логи близки к переполнению
    /// </summary>
    [Description("Table logs are close to overflow")]
    TableLogIsCloseToOverflowNotificated,

    /// <summary>
    /// Файловые логи близки к переполнению
    /// </summary>
    [Description("File logs are close to overflow")]
    CefFileLogIsCloseToOverflowNotificated,

    /// <summary>
    /// Логи выгружены в архив и удалены с табличного хранилища
    /// </summary>
    [Description("Logs archived and deleted")]
    LogsArchivedAndDeleted,
    /// <summary>
    /// Admin security rule created
    /// </summary>
    [Description("Admin security rule created")]
    AdminSecurityRuleCreated, //48


    /// <summary>
    /// Запрошены данные для редактирования приложения
    /// </summary>
    [Description("Get application related data")]
    GetApplicationRelatedData = 50,
    /// <summary>
    /// Отредактированы данные приложения
    /// </summary>
    [Description("Application related data edited")]
    ApplicationRelatedDataEdited = 51,
    /// <summary>
    /// Получены данные набора данных
    /// </summary>
    [Description("Data set received")]
    DataSetReceived = 52,
    /// <summary>
    /// Отредактирован набор данных
    /// </summary>
    [Description("Data set edited")]
    DataSetEdited = 53,

    /// <summary>
    /// Создано Правило приложения
    /// </summary>
    [Description("License rule created")]
    LicenseRuleCreated = 54,
    /// <summary>
    /// Удалено Правило приложения
    /// </summary>
    [Description("License rule deleted")]
    LicenseRuleDeleted = 55,
    /// <summary>
    /// Отредактировано Правило приложения
    /// </summary>
    [Description("License rule edited")]
    LicenseRuleEdited = 56,

    /// <summary>
    /// Admin security rule edited
    /// </summary>
    [Description("Admin security rule edited")]
    AdminSecurityRuleEdited = 57,
    /// <summary>
    /// Admin security rule deleted
    /// </summary>
    [Description("Admin security rule deleted")]
    AdminSecurityRuleDeleted = 58,

    /// <summary>
    /// Удалён LDAP сервер
    /// </summary>
    [Description("LDAP connection deleted")]
    LdapConnectionDeleted = 59,
    /// <summary>
    /// Удалён набор данных
    /// </summary>
    [Description("Data set deleted")]
    DataSetDeleted = 60,
    /// <summary>
    /// Редактирование LDAP сервера
    /// </summary>
    [Description("LDAP connection edited")]
    LdapConnectionEdited = 61,

    /// <summary>
    /// Назначены Nfr лицензии
    /// </summary>
    [Description("Nfr licence(s) allocated")]
    NfrLicencesAllocated = 62,
    /// <summary>
    /// Отозваны Nfr лицензии
    /// </summary>
    [Description("Nfr licence(s) revoked")]
    NfrLicencesRevoked = 63,
    /// <summary>
    /// Import users
    /// </summary>
    [Description("User import")]
    UserImport = 64,
    /// <summary>
    /// User temporarily blocked
    /// </summary>
    [Description("User temporarily blocked")]
    UserTemporarilyBlocked = 65,
    /// <summary>
    /// Archive BI model executed (its CEF message also carries the object name as duser)
    /// </summary>
    [Description("Archive BI model executed")]
    ArchiveBIModelExecute = 66,
    /// <summary>
    /// Analyst licence(s) allocated
    /// </summary>
    [Description("Analyst licence(s) allocated")]
    AnalystLicencesAllocated = 67,
    /// <summary>
    /// Analyst licence(s) revoked
    /// </summary>
    [Description("Analyst licence(s) revoked")]
    AnalystLicencesRevoked = 68,
    /// <summary>
    /// A user's refresh token expired
    /// </summary>
    [Description("Token has expired")]
    TokenHasExpired = 69,
    /// <summary>
    /// A user import from Active Directory failed because its connector was deleted meanwhile
    /// </summary>
    [Description("User import failed: the user connector no longer exists")]
    UserConnectorImportFromActiveDirectoryUserNotFoundExistConnectorException = 70,
    /// <summary>
    /// The load window size settings group was changed (SettingsService).
    /// </summary>
    [Description("Load window size settings set")]
    LoadWindowSizeSettingsSet = 71,
    /// <summary>
    /// An admin action was refused for lack of access to its admin page
    /// </summary>
    [Description("Admin action access denied")]
    AdminActionAccessDenied = 72
}
