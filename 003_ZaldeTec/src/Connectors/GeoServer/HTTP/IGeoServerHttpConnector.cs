using System.Collections.Generic;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;

namespace ZaldeTec.Connectors.GeoServer.HTTP;

/// <summary>
/// Both calls take the whole GeoServerSetting. CheckConnection reports only a bool, and the graph
/// call returns layer nodes.
/// </summary>
public interface IGeoServerHttpConnector
{
    /// <summary>
    ///     Проверить соединение по любому веб-сервису или по всем
    /// </summary>
    Task<bool> CheckConnection(GeoServerSetting geoServerSetting);

    /// <summary>
    ///     Получить иерархию слоёв сервера
    /// </summary>
    Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(GeoServerSetting geoServerSetting);
}
