using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth;

/// <summary>
/// Negotiate authorization with the current user's Kerberos ticket kept for GeoServer. Throws
/// TokenMissingException when the user has none yet, so the client goes through the Negotiate
/// redirect.
/// </summary>
public sealed class GeoServerKerberosAuthHeaderPreparer : IGeoServerAuthHeaderPreparer
{
    private readonly IExternalTokensMemoryService _externalTokensMemoryService;

    public GeoServerKerberosAuthHeaderPreparer(IExternalTokensMemoryService externalTokensMemoryService)
    {
        _externalTokensMemoryService = externalTokensMemoryService;
    }

    public async Task<string> PrepareAsync(GeoServerSetting geoServerSetting)
    {
        var key = await _externalTokensMemoryService.GenerateTokenMemoryKey(ExternalService.GeoServer);
        var ticket = await _externalTokensMemoryService.GetDelegatedTGSAsync(key);

        return $"Negotiate {ticket}";
    }
}
