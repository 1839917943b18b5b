/*
 * Asynchronously turns a GeoServerSetting into the string used for its authentication header.
 */
using ZaldeTec.Models.GeoAnalytics;
using System.Threading.Tasks;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth
{
    public interface IGeoServerAuthHeaderPreparer
    {
        Task<string> PrepareAsync(GeoServerSetting geoServerSetting);
    }
}
