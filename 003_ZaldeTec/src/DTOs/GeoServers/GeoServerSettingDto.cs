/*
 * Holds one server's address, credentials, whether authentication is used, and which auth and
 * web-service types apply, as plain mutable properties.
 */
using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.DTOs.GeoServers;

public sealed class GeoServerSettingDto : IServerSettingDto
{
    public bool UseAuth { get; set; }

    public string Login { get; set; }

    public string Password { get; set; }

    public string Url { get; set; }

    public GeoServerAuthType AuthType { get; set; }

    public WebServiceType WebServiceType { get; set; }
}
