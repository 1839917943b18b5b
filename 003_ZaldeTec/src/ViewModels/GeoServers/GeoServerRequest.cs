using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.ViewModels.GeoServers;

/// <summary>
/// Request to create or change a map server. Owner and audit fields are set by the server.
/// </summary>
public sealed class GeoServerRequest
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public GeoServerType Type { get; set; }

    /// <summary>
    /// Connection settings; the password is stored encrypted.
    /// </summary>
    public AdminGeoServerSettingViewModel Settings { get; set; }
}
