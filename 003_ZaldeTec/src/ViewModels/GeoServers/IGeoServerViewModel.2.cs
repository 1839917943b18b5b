/*
 * Geo server view models expose a settable integer Id.
 */
namespace ZaldeTec.ViewModels.GeoServers;

public interface IGeoServerViewModel
{
    public int Id { get; set; }
}
