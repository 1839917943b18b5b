/*
 * AutoMapper value resolver that sets a GeoServerSetting string member to the encrypted form of a
 * GeoServerRequest's Settings password through an injected credentials service.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.Automapper.Resolvers.GeoServerResolvers;

public sealed class GeoServerSettingEncryptPasswordResolver(
    ICredentialsService credentialsService)
    : IValueResolver<GeoServerRequest, GeoServerSetting, string>
{
    private readonly ICredentialsService _credentialsService = credentialsService;

    public string? Resolve(GeoServerRequest source, GeoServerSetting destination,
        string? destMember, ResolutionContext context)
    {
        // Settings must not be null here, or dereferencing it throws.
        return _credentialsService.EncryptCredential(source.Settings.Password);
    }
}
