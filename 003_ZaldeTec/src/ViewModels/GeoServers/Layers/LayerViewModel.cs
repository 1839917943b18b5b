namespace ZaldeTec.ViewModels.GeoServers.Layers;

/// <summary>
/// A layer of the GeoServer layer tree, as the users of maps see it.
/// </summary>
public class LayerViewModel
{
    public string Name { get; set; }

    public string? Title { get; set; }
}
