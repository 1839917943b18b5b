/*
 * Top level of a layer tree; both lists start empty, never null.
 */
namespace ZaldeTec.DTOs.GeoServersDTOs.Layers
{
    public class LayersLinkTreeDto
    {
        public List<LayerDto> Layers { get; set; } = new();
        public List<LayerGroupDto> LayerGroups { get; set; } = new();
    }
}
