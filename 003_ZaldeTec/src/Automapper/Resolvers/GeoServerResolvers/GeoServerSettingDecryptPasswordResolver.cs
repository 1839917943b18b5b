/*
 * AutoMapper value resolver that fills a string member of AdminGeoServerSettingViewModel by
 * decrypting the stored GeoServer password with the injected credentials service.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.DTOs.GeoServers;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.Automapper.Resolvers.GeoServerResolvers;

public sealed class GeoServerSettingDecryptPasswordResolver : IValueResolver<GeoServerSettingDto, AdminGeoServerSettingViewModel, string>
{
    private readonly ICredentialsService _credentialsService;

    public GeoServerSettingDecryptPasswordResolver(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    public string Resolve(GeoServerSettingDto source, AdminGeoServerSettingViewModel destination, string destMember, ResolutionContext context)
    {
        // The null-forgiving operator only silences the nullable warning: whatever
        // DecryptCredential returns, null included, is passed on as is.
        return _credentialsService.DecryptCredential(source.Password)!;
    }
}
