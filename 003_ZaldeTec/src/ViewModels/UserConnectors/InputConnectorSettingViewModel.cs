using ZALDETEC.ExternalUserImport.Enums;
using ZaldeTec.ViewModels.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors
{
    /// <summary>
    /// Represents the input user connector view model options.
    /// </summary>
    public sealed class InputConnectorSettingViewModel : IConnectorSettingViewModel
    {
        /// <summary>
        /// Gets or sets the ldap host.
        /// </summary>
        #region LDAP - LdapConnectionSetting

        public string? Server { get; set; }

        /// <summary>
        /// Gets or sets the ldap port.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets if using ad.
        /// </summary>
        public bool IsActiveDirectory { get; set; }

        /// <summary>
        /// Gets or sets if using lazy load for groups.
        /// </summary>
        public bool UseLazyLoad { get; set; }

        /// <summary>
        /// Gets or sets the user for connection.
        /// </summary>
        public string? User { get; set; }

        /// <summary>
        /// Gets or sets the password for connection.
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        public string? Domain { get; set; }

        /// <summary>
        /// Gets or sets how to be secured.
        /// </summary>
        public bool IsSsl { get; set; }

        /// <summary>
        /// Gets or sets if to use TLS.
        /// </summary>
        public bool IsTls { get; set; }

        /// <summary>
        /// Gets or sets the version of protocol.
        /// </summary>
        public int ProtocolVersion { get; set; }

        /// <summary>
        /// Gets or sets if to use bind type.
        /// </summary>
        public LdapAuthType BindType { get; set; }

        /// <summary>
        /// Gets or sets the search base.
        /// </summary>
        public string? SearchBase { get; set; }

        /// <summary>
        /// Gets or sets the search query.
        /// </summary>
        public string? Query { get; set; }

        /// <summary>
        /// Gets or sets the search query for user member of group.
        /// </summary>
        public string? UserGroupQuery { get; set; }

        /// <summary>
        /// Gets or sets the timeout operation in seconds.
        /// </summary>
        public int Timeout { get; set; }

        #endregion

        /// <summary>
        /// Gets or sets url of Oauth2 connector.
        /// </summary>
        #region Oauth2 - Oauth2ConnectionSetting

        public string? Url { get; set; }
        /// <summary>
        /// Oauth2 settings share this class with the LDAP ones, so nothing here ties which set is
        /// filled to the connector type. Omitted flags arrive as false and omitted strings as null.
        /// </summary>
        public bool UseForceRedirect { get; set; }
        public string? Icon { get; set; }
        public string? Title { get; set; }
        /// <summary>
        /// No rule in this class requires ClientId or ClientSecret, even for an Oauth2 connector.
        /// </summary>
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public string? Key { get; set; }
        /// <summary>
        /// No unit is stated for RedirectDelay; a client that omits it sends 0.
        /// </summary>
        public int RedirectDelay { get; set; }
        public string? RedirectUriHost { get; set; }

        #endregion

        /// <summary>
        /// Gets or sets the configured attribute mapping..
        /// </summary>
        #region Common - ConnectionSetting

        public Dictionary<string, string>? EntryAttributes { get; set; }

        #endregion
    }
}
