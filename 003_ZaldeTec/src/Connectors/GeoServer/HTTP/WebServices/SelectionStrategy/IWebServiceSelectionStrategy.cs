using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices.SelectionStrategy;

/// <summary>
/// Maps a WebServiceType to the IWebService implementation that handles it.
/// </summary>
public interface IWebServiceSelectionStrategy
{
    /// <summary>
    ///     Получить реализацию для веб-сервиса
    /// </summary>
    IWebService GetWebService(WebServiceType type);
}
