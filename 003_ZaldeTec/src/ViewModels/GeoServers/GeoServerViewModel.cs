using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.ViewModels.GeoServers;

/// <summary>
/// A map server for the users of maps.
/// </summary>
/// <typeparam name="T">Settings of the server's type.</typeparam>
public sealed class GeoServerViewModel<T> : IGeoServerViewModel
    where T : IServerSettingViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public GeoServerType Type { get; set; }

    public T Settings { get; set; }
}
