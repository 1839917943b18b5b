using System.Threading.Tasks;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth;

/// <summary>
/// Builds the Negotiate authorization header value from the current user's delegated Kerberos ticket
/// for the geo server, kept in the external tokens memory. Without a ticket the memory throws
/// TokenMissingException, which the connector passes on so the client can supply one.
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
        var memoryKey = await _externalTokensMemoryService.GenerateTokenMemoryKey(ExternalService.GeoServer);
        var ticket = await _externalTokensMemoryService.GetDelegatedTGSAsync(memoryKey);

        return $"Negotiate {ticket}";
    }
}
