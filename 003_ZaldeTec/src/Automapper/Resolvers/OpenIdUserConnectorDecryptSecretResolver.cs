/*
 * Resolver that decrypts an OpenID connector's stored client secret for its DTO without ever
 * failing the mapping: a null result and any exception from decryption both yield an empty string.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Models;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class OpenIdUserConnectorDecryptSecretResolver : IValueResolver<OpenIdUserConnectorSetting, OpenIdUserConnectorDTO, String>
{
    private readonly ICredentialsService _credentialsService;

    public OpenIdUserConnectorDecryptSecretResolver(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    public string Resolve(OpenIdUserConnectorSetting source, OpenIdUserConnectorDTO destination, String destMember, ResolutionContext context)
    {
        // This is the value returned when DecryptCredential throws.
        String decryptedSecret = String.Empty;

        try
        {
            decryptedSecret = _credentialsService.DecryptCredential(source.ClientSecret) ?? String.Empty;
        }
        catch { }

        return decryptedSecret;
    }
}
