using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;

namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices;

/// <summary>
/// The HttpClient comes from the caller and is not created here, so its base address and headers
/// are set before this call.
/// </summary>
public interface IWebService
{
    /// <summary>
    ///     Получить иерархию слоёв
    /// </summary>
    Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(HttpClient httpClient);

    /// <summary>
    ///     Получить строку аттрибуции для ping-запроса для описания к списку слоёв в иерархии для списка слоёв
    /// </summary>
    string GetPingAttributionForUrl(string url);
}
