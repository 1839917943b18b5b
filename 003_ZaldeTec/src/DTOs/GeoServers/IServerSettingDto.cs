namespace ZaldeTec.DTOs.GeoServers;

/// <summary>
/// Connection settings of a map server; each server type has its own implementation
/// (<see cref="GeoServerSettingDto"/> for GeoServer).
/// </summary>
public interface IServerSettingDto
{
}
