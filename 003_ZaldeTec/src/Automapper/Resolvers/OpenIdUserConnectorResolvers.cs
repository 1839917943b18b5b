/*
 * AutoMapper value resolvers for the client secret of OpenID user connectors, one per mapping
 * direction, each using the injected ICredentialsService: mapping the DTO to the setting goes
 * through EncryptCredential, and mapping the setting to the DTO calls DecryptCredential.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Database.Entities.UserConnectors;
using ZaldeTec.DTOs.UserConnectorDTOs;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class OpenIdUserConnectorDecryptSecretResolver : IValueResolver<OpenIdUserConnectorSetting, OpenIdUserConnectorDTO, string>
{
    private readonly ICredentialsService _credentialsService;

    public OpenIdUserConnectorDecryptSecretResolver(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    public string Resolve(OpenIdUserConnectorSetting source, OpenIdUserConnectorDTO destination, string destMember, ResolutionContext context)
    {
        var decryptedSecret = string.Empty;
        // Any exception thrown by DecryptCredential is caught and ignored, so a failed decryption
        // does not abort mapping the rest of the DTO.
        try
        {
            _credentialsService.DecryptCredential(source.ClientSecret);
        }
        catch
        {
        }
        return decryptedSecret;
    }
}

public sealed class OpenIdUserConnectorEncryptSecretResolver : IValueResolver<OpenIdUserConnectorDTO, OpenIdUserConnectorSetting, string>
{
    private readonly ICredentialsService _credentialsService;

    public OpenIdUserConnectorEncryptSecretResolver(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    public string Resolve(OpenIdUserConnectorDTO source, OpenIdUserConnectorSetting destination, string destMember, ResolutionContext context)
    {
        // Encrypts the secret entered in the DTO before it is placed in the setting.
        return _credentialsService.EncryptCredential(source.ClientSecret);
    }
}
