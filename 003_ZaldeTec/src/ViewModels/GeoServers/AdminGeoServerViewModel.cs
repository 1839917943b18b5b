using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.ViewModels.GeoServers;

/// <summary>
/// A map server for the administrator, with its owner and audit fields.
/// </summary>
/// <typeparam name="T">Settings of the server's type.</typeparam>
public sealed class AdminGeoServerViewModel<T> : IGeoServerViewModel
    where T : IServerSettingViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public GeoServerType Type { get; set; }

    public T Settings { get; set; }

    public string? OwnerId { get; set; }

    public string? OwnerName { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }
}
