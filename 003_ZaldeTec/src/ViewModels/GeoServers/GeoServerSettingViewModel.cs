using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.ViewModels.GeoServers;

/// <summary>
/// GeoServer settings for the users of maps: where the server is and which service it offers,
/// without the credentials.
/// </summary>
public sealed class GeoServerSettingViewModel : IServerSettingViewModel
{
    public string Url { get; set; }

    public WebServiceType WebServiceType { get; set; }
}
