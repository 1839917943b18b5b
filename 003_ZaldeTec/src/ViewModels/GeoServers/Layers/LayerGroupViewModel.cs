namespace ZaldeTec.ViewModels.GeoServers.Layers;

/// <summary>
/// A GeoServer layer group with its layers.
/// </summary>
public sealed class LayerGroupViewModel
{
    public string Name { get; set; }

    public List<LayerLinkViewModel> Layers { get; set; } = new();
}
