/*
 * Value resolver for the reverse direction: when a GeoServerRequest is mapped onto a
 * GeoServerSetting entity, the credentials service encrypts the plaintext password from the
 * request's Settings before it reaches the entity.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Models.GeoAnalytics;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.Automapper.Resolvers.GeoServerResolvers;

public sealed class GeoServerSettingEncryptPasswordResolver : IValueResolver<GeoServerRequest, GeoServerSetting, String>
{
    private readonly ICredentialsService _credentialsService;

    public GeoServerSettingEncryptPasswordResolver(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    public String Resolve(GeoServerRequest source, GeoServerSetting destination, string destMember, ResolutionContext context)
    {
        // A request whose Settings is null throws a NullReferenceException here.
        return _credentialsService.EncryptCredential(source.Settings.Password);
    }
}
