/*
 * Layer group link whose Layers list holds titled LayerDto entries and starts empty.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;

namespace ZaldeTec.DTOs.GeoServersDTOs.Layers
{
    public sealed class LayerGroupDto : GeoLink
    {
        public List<LayerDto> Layers { get; set; } = new();
    }
}
