using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth.SelectionStrategy;

/// <summary>
/// Maps a GeoServerAuthType to the IGeoServerAuthHeaderPreparer that builds its header.
/// </summary>
public interface IAuthHeaderPreparerSelectorStrategy
{
    /// <summary>
    ///     Получить реализацию для подготавливателя заголовка авторизацию
    /// </summary>
    IGeoServerAuthHeaderPreparer GetAuthHeaderPreparer(GeoServerAuthType type);
}
