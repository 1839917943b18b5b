/*
 * Abstraction over one kind of GeoServer web service. It reads the layer graph through an
 * HttpClient supplied by the caller and derives a ping attribution string from a URL.
 */
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Models.Enums.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices
{
    public interface IWebService
    {
        Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(HttpClient httpClient);

        string GetPingAttributionForUrl(string url);
    }
}
