/*
 * Maps a GeoServerAuthType to the IGeoServerAuthHeaderPreparer responsible for that authentication
 * type.
 */
using ZaldeTec.Models.Enums.GeoServer;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth.SelectionStrategy
{
    public interface IAuthHeaderPreparerSelectorStrategy
    {
        IGeoServerAuthHeaderPreparer GetAuthHeaderPreparer(GeoServerAuthType type);
    }
}
