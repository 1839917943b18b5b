/*
 * Resolver that encrypts the plaintext ClientSecret from an OpenID connector DTO with the
 * credentials service, so the OpenIdUserConnectorSetting entity receives the encrypted form.
 * Unlike the decrypt resolver, it lets errors from EncryptCredential propagate out of the mapping.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Models;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class OpenIdUserConnectorEncryptSecretResolver : IValueResolver<OpenIdUserConnectorDTO, OpenIdUserConnectorSetting, String>
{
    private readonly ICredentialsService _credentialsService;

    public OpenIdUserConnectorEncryptSecretResolver(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    public string Resolve(OpenIdUserConnectorDTO source, OpenIdUserConnectorSetting destination, String destMember, ResolutionContext context)
    {
        return _credentialsService.EncryptCredential(source.ClientSecret);
    }
}
