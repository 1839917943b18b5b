/*
 * Contract that asynchronously builds an authorization header string from a GeoServer setting.
 */
using System.Threading.Tasks;
using ZaldeTec.Database.Entities.GeoAnalytics;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth;

public interface IGeoServerAuthHeaderPreparer
{
    /// <summary>
    ///     Подготовить заголовок авторизации
    /// </summary>
    Task<string> PrepareAsync(GeoServerSetting geoServerSetting);
}
