/*
 * Fills an LDAP connector's password by decrypting the stored setting's password through the
 * credentials service. If decryption throws, it logs the error and returns an empty string.
 */
using AutoMapper;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Database.Entities.UserConnectors;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class LdapUserConnectorDecryptPasswordResolver : IValueResolver<LdapUserConnectorSetting, LdapUserConnector, string>
{
    /// <summary>
    /// Performs the decryption. It is supplied through the constructor along with the logger.
    /// </summary>
    private readonly ICredentialsService _credentialsService;
    private readonly ILogger<LdapUserConnectorDecryptPasswordResolver> _logger;

    public LdapUserConnectorDecryptPasswordResolver(ICredentialsService credentialsService, ILogger<LdapUserConnectorDecryptPasswordResolver> logger)
    {
        _credentialsService = credentialsService;
        _logger = logger;
    }

    public string Resolve(LdapUserConnectorSetting source, LdapUserConnector destination, string destMember, ResolutionContext context)
    {
        try
        {
            return _credentialsService.DecryptCredential(source.Password);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An error occurred while decrypting password");
            return string.Empty;
        }
    }
}
