/*
 * AutoMapper value resolver used when mapping an LdapUserConnector to an LdapUserConnectorSetting:
 * it fills the target string member with the connector's password after encrypting it through the
 * injected credentials service.
 */
using AutoMapper;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Database.Entities.UserConnectors;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class LdapUserConnectorEncryptPasswordResolver : IValueResolver<LdapUserConnector, LdapUserConnectorSetting, string>
{
    private readonly ICredentialsService _credentialsService;

    public LdapUserConnectorEncryptPasswordResolver(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    public string Resolve(LdapUserConnector source, LdapUserConnectorSetting destination, string destMember, ResolutionContext context)
    {
        return _credentialsService.EncryptCredential(source.Password);
    }
}
