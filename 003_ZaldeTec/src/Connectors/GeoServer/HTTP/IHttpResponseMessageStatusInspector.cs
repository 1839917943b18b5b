using System.Net.Http;

namespace ZaldeTec.Connectors.GeoServer.HTTP;

/// <summary>
/// Check is void, so a rejected response must surface by throwing or a side effect.
/// </summary>
public interface IHttpResponseMessageStatusInspector
{
    /// <summary>
    ///     Проверить ответ на HTTP-запрос
    /// </summary>
    void Check(HttpResponseMessage httpResponseMessage);
}
