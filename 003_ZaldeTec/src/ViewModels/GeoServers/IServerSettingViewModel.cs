namespace ZaldeTec.ViewModels.GeoServers;

/// <summary>
/// Connection settings of a map server as returned to the client; each server type has its own
/// implementation.
/// </summary>
public interface IServerSettingViewModel
{
}
