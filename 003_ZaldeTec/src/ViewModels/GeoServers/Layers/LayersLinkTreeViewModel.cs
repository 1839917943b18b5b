namespace ZaldeTec.ViewModels.GeoServers.Layers;

/// <summary>
/// The layers of a GeoServer workspace: the layer groups and the layers outside any group.
/// </summary>
public sealed class LayersLinkTreeViewModel
{
    public List<LayerGroupViewModel> Groups { get; set; } = new();

    public List<LayerLinkViewModel> Layers { get; set; } = new();
}
