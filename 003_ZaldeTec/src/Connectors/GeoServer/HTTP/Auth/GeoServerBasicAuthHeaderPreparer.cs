using System.Text;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities.GeoAnalytics;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth;

/// <summary>
/// Builds the Basic authorization header value ("Basic " + base64 of "login:password", UTF-8) from the
/// login and password stored in the geo server setting. A missing login or password counts as empty.
/// </summary>
public sealed class GeoServerBasicAuthHeaderPreparer : IGeoServerAuthHeaderPreparer
{
    public Task<string> PrepareAsync(GeoServerSetting geoServerSetting)
    {
        var credentials = Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{geoServerSetting.Login ?? string.Empty}:{geoServerSetting.Password ?? string.Empty}"));

        return Task.FromResult($"Basic {credentials}");
    }
}
