/*
 * Minimal shape shared by GeoServer DTOs: a numeric id and its GeoServerType.
 */
using ZaldeTec.Models.Enums.GeoServer;
using System.Text.Json.Serialization;

namespace ZaldeTec.DTOs.GeoServers
{
    public interface IGeoServerDto
    {
        int Id { get; set; }
        GeoServerType Type { get; set; }
    }
}
