using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Models.GeoAnalytics;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZaldeTec.Connectors.GeoServer.HTTP
{
    /// <summary>
    /// Each call receives the full GeoServerSetting, so this contract keeps no connection state
    /// between calls.
    /// </summary>
    public interface IGeoServerHttpConnector
    {
        /// <summary>
        /// This method return true if geo server setting is correct.
        /// </summary>
        Task<bool> CheckConnection(GeoServerSetting geoServerSetting);

        Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(GeoServerSetting geoServerSetting);
    }
}
