/*
 * Decides whether a security log action must carry change parameters by checking it against a
 * fixed list of creation, edit and settings actions.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Enums.LoggableActions;

namespace ZaldeTec.Core.Enums.LoggableActions
{
    public static class SecurityLoggableActionHelper
    {
        /// <summary>
        /// Extension method, so callers write action.DoesNeedChangeParameters(); for example,
        /// GroupEdited yields true.
        /// </summary>
        public static bool DoesNeedChangeParameters(this SecurityLoggableAction securityLoggable)
        {
            // Only the 24 listed actions return true. Any other value, including new enum members,
            // returns false, so an action that records changes has to be listed here.
            List<SecurityLoggableAction> LogsWithChangingParameters = new()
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
            };

            // The list is rebuilt on every call and searched linearly using the enum's default
            // equality.
            return LogsWithChangingParameters.Contains(securityLoggable);
        }
    }
}
