/*
 * Builds a GeoServer Basic authorization header value. It decrypts the stored password, joins it
 * to the login as "login:password", encodes that as UTF-8 then base64, and prefixes "Basic ".
 */
using System.Text;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Database.Entities.GeoAnalytics;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth;

/// <summary>
/// Basic authorization from the setting's login and its password, which is stored encrypted.
/// </summary>
public sealed class GeoServerBasicAuthHeaderPreparer : IGeoServerAuthHeaderPreparer
{
    private readonly ICredentialsService _credentialsService;

    public GeoServerBasicAuthHeaderPreparer(ICredentialsService credentialsService)
    {
        _credentialsService = credentialsService;
    }

    public Task<string> PrepareAsync(GeoServerSetting geoServerSetting)
    {
        ArgumentNullException.ThrowIfNull(geoServerSetting);

        // A null or empty stored password is not decrypted and becomes an empty password, which
        // gives "login:".
        var password = string.IsNullOrEmpty(geoServerSetting.Password)
            ? string.Empty
            : _credentialsService.DecryptCredential(geoServerSetting.Password);

        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{geoServerSetting.Login}:{password}"));

        // Nothing here is awaited, so the result is an already completed task.
        return Task.FromResult($"Basic {credentials}");
    }
}
