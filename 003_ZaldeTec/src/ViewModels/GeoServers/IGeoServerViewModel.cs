/*
 * Requires a settable integer Id on geo server view models.
 */
namespace ZaldeTec.ViewModels.GeoServers;

public interface IGeoServerViewModel
{
    int Id { get; set; }
}
