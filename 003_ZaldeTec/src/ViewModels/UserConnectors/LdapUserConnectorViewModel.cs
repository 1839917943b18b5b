/*
 * Extends the generic connector view model with LDAP settings and adds a cron schedule request.
 */
using ZaldeTec.ViewModels.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors
{
    public sealed class LdapUserConnectorViewModel : UserConnectorViewModel<LdapConnectorSettingViewModel>, IUserConnectorViewModel
    {
        public CronSettingsRequest CronSettings { get; set; }
    }
}
