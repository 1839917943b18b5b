/*
 * Holds one server kind, GeoServer, numbered 1; zero has no member.
 */
namespace ZaldeTec.Database.Models.Enums.GeoServer;

public enum GeoServerType
{
    GeoServer = 1,
}
