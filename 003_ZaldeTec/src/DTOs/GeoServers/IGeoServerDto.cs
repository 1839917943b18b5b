/*
 * Minimal GeoServer data contract: an integer identifier and a server type.
 */
using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.DTOs.GeoServers;

public interface IGeoServerDto
{
    int Id { get; set; }
    GeoServerType Type { get; set; }
}
