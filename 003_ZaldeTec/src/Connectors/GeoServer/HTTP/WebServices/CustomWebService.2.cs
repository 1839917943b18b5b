/*
 * Implements the web-service contract with no server behind it: for any URL it returns an empty
 * layer graph and empty ping and attribution paths.
 */
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;

namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices;

public class CustomWebService : IWebService
{
    public Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(HttpClient httpClient)
        => Task.FromResult(new List<LayersGraphNode>().AsEnumerable());

    public string GetPingAttributionForUrl(string url)
        => string.Empty;

    public string GetWebServiceAttributionForUrl(string url)
        => string.Empty;
}
