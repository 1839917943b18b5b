/*
 * Security audit event codes, each carrying a Description string as its readable label. Values 0
 * to 43 are written out, and LoginPageSettingsSet plus the next three take 44 to 47 implicitly.
 * Explicit values resume at 48, and 49 is assigned to no member.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.LoggableActions
{
    public enum SecurityLoggableAction
    {
        /// <summary>
        /// Explicit numbers fix each event's value, so reordering these declarations changes
        /// nothing; only the implicit run further down depends on position.
        /// </summary>
        [Description("User created")] UserCreated = 0,

        [Description("User edited (local)")] UserEdited = 1,

        [Description("User deleted (local)")] UserDeleted = 2,

        /// <summary>
        /// AD-sourced events have their own codes, separate from the local ones; for example,
        /// UserDeleted is 2 while UserDeletedAD is 5.
        /// </summary>
        [Description("New users imported from AD")]
        NewUsersImportedFromAD = 3,

        [Description("Users updated from AD")] UsersUpdatedFromAD = 4,

        [Description("User deleted (AD)")] UserDeletedAD = 5,

        [Description("User’s password changed by administrator")]
        UserPasswordChangedByAdministrator = 6,

        [Description("User changed password")] UserChangedPassword = 7,

        [Description("Group created (local)")] GroupCreated = 8,

        [Description("Group edited (local)")] GroupEdited = 9,

        [Description("Group deleted (local)")] GroupDeleted = 10,

        [Description("Group created (AD)")] GroupCreatedAD = 11,

        [Description("Group edited (AD)")] GroupEditedAD = 12,

        [Description("Group deleted (AD)")] GroupDeletedAD = 13,

        [Description("License uploaded")] LicenceUploaded = 14,

        [Description("Pro licence(s) allocated")] ProLicencesAllocated = 15,

        [Description("Pro licence(s) revoked")] ProLicencesRevoked = 16,

        [Description("Base licence(s) allocated")] BaseLicencesAllocated = 17,

        [Description("Base licence(s) revoked")] BaseLicencesRevoked = 18,

        [Description("Directory created")] DirectoryCreated = 19,

        [Description("Applications exported")] ApplicationsExported = 20,

        [Description("Applications imported")] ApplicationsImported = 21,

        [Description("LDAP connection created")] LdapConnectionCreated = 22,

        [Description("Password policy set")] PasswordPolicySet = 23,

        [Description("Logs lifetime set")] LogsLifetimeSet = 24,

        [Description("SSO enabled")] SSOEnabled = 25,

        [Description("SSO disabled")] SSODisabled = 26,

        [Description("Maps URL set")] MapsURLSet = 27,

        [Description("Failed login restriction settings")] FailedLoginRestrictionSettingsSet = 28,

        [Description("Token settings set")] TokenSettingsSet = 29,

        [Description("Security rule created")] SecurityRuleCreated = 30,

        [Description("Security rule edited")] SecurityRuleEdited = 31,

        [Description("Security rule deleted")] SecurityRuleDeleted = 32,

        [Description("Appsettings.json file edited")] AppsettingsJsonFileEdited = 33,

        [Description("Data sources exported")] DataSourcesExported = 34,

        [Description("Data sources imported")] DataSourcesImported = 35,

        [Description("Data sets exported")] DataSetsExported = 36,

        [Description("Data sets imported")] DataSetsImported = 37,

        [Description("Login")] Login = 38,

        [Description("Logout")] Logout = 39,

        [Description("Audit records were deleted")]
        AuditRecordsDeleted = 40,

        [Description("Chat GPT settings set")]
        ChatGptSettingsSet = 41,

        [Description("SMTP settings set")]
        SmtpSettingsSet = 42,
        
        /// <summary>
        /// InternalStorageEvvivioSet is the last explicit value before the implicit run.
        /// </summary>
        [Description("Internal storage EVVIVIO settings set")]
        InternalStorageEvvivioSet = 43,
        
        /// <summary>
        /// Gets 44 implicitly, one above InternalStorageEvvivioSet, and the next three members
        /// become 45, 46 and 47 by position alone.
        /// </summary>
        [Description("Login page settings set")]
        LoginPageSettingsSet,
        
        [Description("Table logs are close to overflow")]
        TableLogIsCloseToOverflowNotificated,
        [Description("File logs are close to overflow")]
        CefFileLogIsCloseToOverflowNotificated,
        [Description("Logs archived and deleted")]
        LogsArchivedAndDeleted,
        
        /// <summary>
        /// The explicit 48 sits exactly one past the implicit run. A member inserted into that run
        /// would push LogsArchivedAndDeleted to 48 as well, and since C# accepts duplicate enum
        /// values without complaint, two events would share a code.
        /// </summary>
        [Description("Admin security rule created")]
        AdminSecurityRuleCreated = 48,

        /// <summary>
        /// Jumps from 48 to 50; no member takes 49, so casting 49 to this enum yields a value with
        /// no name.
        /// </summary>
        [Description("Get application related data")]
        GetApplicationRelatedData = 50,

        [Description("Application related data edited")]
        ApplicationRelatedDataEdited = 51,
        
        [Description("Data set received")]
        DataSetReceived = 52,
        
        [Description("Data set edited")]
        DataSetEdited = 53,
        
        [Description("License rule created")]
        LicenseRuleCreated = 54,
        
        [Description("License rule deleted")]
        LicenseRuleDeleted = 55,
        
        [Description("License rule edited")]
        LicenseRuleEdited = 56,
        
        [Description("Admin security rule edited")]
        AdminSecurityRuleEdited = 57,
        
        [Description("Admin security rule deleted")]
        AdminSecurityRuleDeleted = 58,
        
        [Description("LDAP connection deleted")]
        LdapConnectionDeleted = 59,
        
        [Description("Data set deleted")]
        DataSetDeleted = 60,
        
        [Description("LDAP connection edited")]
        LdapConnectionEdited = 61,
        
        /// <summary>
        /// Nfr allocation and revocation are 62 and 63, far from the Pro and Base pairs at 15 to
        /// 18; values are not grouped by topic.
        /// </summary>
        [Description("Nfr licence(s) allocated")] NfrLicencesAllocated = 62,

        [Description("Nfr licence(s) revoked")] NfrLicencesRevoked = 63,
        
        /// <summary>
        /// UserImport = 64 is the highest value, and the trailing comma after it lets a member be
        /// appended without editing this line.
        /// </summary>
        [Description("User import")]
        UserImport = 64,
        
    }
}
