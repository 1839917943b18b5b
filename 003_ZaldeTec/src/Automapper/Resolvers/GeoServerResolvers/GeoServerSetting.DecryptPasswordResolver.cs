/*
 * AutoMapper value resolver that sets an AdminGeoServerSettingViewModel string member to the
 * decrypted GeoServerSettingDto password through an injected credentials service.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.DTOs.GeoServers;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.Automapper.Resolvers.GeoServerResolvers;

public sealed class GeoServerSettingDecryptPasswordResolver(
    ICredentialsService credentialsService)
    : IValueResolver<GeoServerSettingDto, AdminGeoServerSettingViewModel, string?>
{
    private readonly ICredentialsService _credentialsService = credentialsService;

    public string? Resolve(GeoServerSettingDto source, AdminGeoServerSettingViewModel destination,
        string? destMember, ResolutionContext context)
    {
        // Only the source password is read; the destination object and its current member value
        // play no part.
        return _credentialsService.DecryptCredential(source.Password);
    }
}
