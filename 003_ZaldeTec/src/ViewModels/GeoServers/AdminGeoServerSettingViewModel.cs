using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.ViewModels.GeoServers;

/// <summary>
/// GeoServer settings for the administrator, credentials included (the password in plain text).
/// The same shape is sent when a server is created or changed.
/// </summary>
public sealed class AdminGeoServerSettingViewModel : IServerSettingViewModel
{
    public string Url { get; set; }

    public WebServiceType WebServiceType { get; set; }

    /// <summary>
    /// The server requires authentication.
    /// </summary>
    public bool UseAuth { get; set; }

    public GeoServerAuthType AuthType { get; set; }

    public string? Login { get; set; }

    public string? Password { get; set; }
}
