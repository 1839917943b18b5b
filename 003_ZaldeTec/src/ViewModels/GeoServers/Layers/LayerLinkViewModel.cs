namespace ZaldeTec.ViewModels.GeoServers.Layers;

/// <summary>
/// A layer of the GeoServer workspace, mapped from LayerDto by matching names.
/// </summary>
public sealed class LayerLinkViewModel
{
    public string Name { get; set; }

    public string Title { get; set; }
}
