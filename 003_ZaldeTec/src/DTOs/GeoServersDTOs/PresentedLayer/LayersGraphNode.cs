/*
 * Recursive tree node: Nodes holds child nodes of the same type, or null.
 */
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;

namespace ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer
{
    public sealed class LayersGraphNode : LayerGraphVertex
    {
        public IEnumerable<LayersGraphNode>? Nodes { get; set; }
    }
}
