/*
 * Implements IWebService without sending any requests: the layer graph is an empty list, and both
 * attribution methods return an empty string, so no suffix is added to a URL.
 */
namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices;

using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;

using System.Net.Http;

public class CustomWebService : IWebService
{
    public Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync ( HttpClient httpClient )
        => Task.FromResult<IEnumerable<LayersGraphNode>>( new List<LayersGraphNode>() );

    public string GetPingAttributionForUrl ( string url )
        => string.Empty;

    public string GetWebServiceAttributionForUrl ( string url )
        => string.Empty;
}
