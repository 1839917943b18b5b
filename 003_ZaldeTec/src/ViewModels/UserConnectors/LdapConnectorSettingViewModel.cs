/*
 * Holds the LDAP or Active Directory connection and query settings for a user connector, plus a
 * FluentValidation validator for them. The validator checks each field the code needs to bind and
 * search: server, port, credentials, protocol version, bind type, search base, query and timeout.
 * Domain, the SSL and TLS flags, the user-group query and the entry attribute map are never
 * checked.
 */
using FluentValidation;
using ZALDETEC.ExternalUserImport.Enums;
using ZaldeTec.ViewModels.Interfaces;
using System.Collections.Generic;

namespace ZaldeTec.ViewModels.UserConnectors
{
    public sealed class LdapConnectorSettingViewModel : IConnectorSettingViewModel
    {
        public bool IsActiveDirectory { get; set; }

        public bool UseLazyLoad { get; set; }

        public string Server { get; set; }

        public int Port { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string Domain { get; set; }

        public bool IsSsl { get; set; }

        public bool IsTls { get; set; }

        public int ProtocolVersion { get; set; }

        public LdapAuthType BindType { get; set; }

        public string SearchBase { get; set; }

        public string Query { get; set; }

        public string UserGroupQuery { get; set; }

        public int Timeout { get; set; }

        public Dictionary<string, string> EntryAttributes { get; set; }
    }

    public sealed class LdapConnectorSettingViewModelValidator : AbstractValidator<LdapConnectorSettingViewModel>
    {
        public LdapConnectorSettingViewModelValidator()
        {
            RuleFor(x => x.Server)
                .NotEmpty();

            // For an int, NotEmpty only rejects the default 0, so GreaterThan(0) also rejects
            // negatives such as -389. Protocol version and timeout follow the same pattern.
            RuleFor(x => x.Port)
                .NotEmpty().GreaterThan(0);

            RuleFor(x => x.User)
                .NotEmpty();

            RuleFor(x => x.Password)
                .NotEmpty();

            RuleFor(x => x.ProtocolVersion)
                .NotEmpty().GreaterThan(0);

            // NotEmpty rejects the enum's default (zero) value, and IsInEnum rejects numeric
            // values that match no defined LdapAuthType member.
            RuleFor(x => x.BindType)
                .NotEmpty().IsInEnum();

            RuleFor(x => x.SearchBase)
                .NotEmpty();

            RuleFor(x => x.Query)
                .NotEmpty();

            RuleFor(x => x.Timeout)
                .NotEmpty().GreaterThan(0);
        }
    }
}
