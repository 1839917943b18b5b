namespace ZaldeTec.ViewModels.GeoServers.Layers;

/// <summary>
/// A node of the GeoServer layer tree with the layers under it (none for a leaf).
/// </summary>
public sealed class NodeLayerViewModel : LayerViewModel
{
    public IEnumerable<NodeLayerViewModel>? Layers { get; set; }
}
