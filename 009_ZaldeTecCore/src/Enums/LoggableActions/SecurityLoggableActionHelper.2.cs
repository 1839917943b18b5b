/*
 * Answers whether a security log action belongs to a fixed set of create, edit and settings
 * actions, exposed as an extension method on the enum.
 */
namespace ZaldeTec.Core.Enums.LoggableActions;

public static class SecurityLoggableActionHelper
{
    /// <summary>
    /// Returns true for exactly the 24 actions listed below and false for every other value,
    /// including values not defined in the enum.
    /// </summary>
    public static bool DoesNeedChangeParameters(this SecurityLoggableAction securityLoggable)
    {

        // A new list is built on every call and searched linearly, so adding an action here is the
        // only change needed to include it.
        return new List<SecurityLoggableAction>()
        {
            SecurityLoggableAction.LicenseRuleCreated,
            SecurityLoggableAction.AdminSecurityRuleCreated,
            SecurityLoggableAction.SecurityRuleCreated,
            SecurityLoggableAction.DirectoryCreated,
            SecurityLoggableAction.GroupCreated,
            SecurityLoggableAction.UserCreated,
            SecurityLoggableAction.ApplicationRelatedDataEdited,
            SecurityLoggableAction.GroupEdited,
            SecurityLoggableAction.GroupEditedAD,
            SecurityLoggableAction.UserEdited,
            SecurityLoggableAction.LogsLifetimeSet,
            SecurityLoggableAction.SSOEnabled,
            SecurityLoggableAction.SSODisabled,
            SecurityLoggableAction.MapsURLSet,
            SecurityLoggableAction.FailedLoginRestrictionSettingsSet,
            SecurityLoggableAction.TokenSettingsSet,
            SecurityLoggableAction.SmtpSettingsSet,
            SecurityLoggableAction.InternalStorageEvvivioSet,
            SecurityLoggableAction.LoginPageSettingsSet,
            SecurityLoggableAction.LicenseRuleEdited,
            SecurityLoggableAction.DataSetEdited,
            SecurityLoggableAction.AdminSecurityRuleEdited,
            SecurityLoggableAction.SecurityRuleEdited,
            SecurityLoggableAction.UsersUpdatedFromAD,
        }.Contains(securityLoggable);
    }

}
