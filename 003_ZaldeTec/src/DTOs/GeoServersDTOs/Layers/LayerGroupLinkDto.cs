/*
 * Layer group link whose Layers list holds title-less LayerLinkDto entries and starts empty.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;

namespace ZaldeTec.DTOs.GeoServersDTOs.Layers
{
    public sealed class LayerGroupLinkDto : GeoLink
    {
        public List<LayerLinkDto> Layers { get; set; } = new();
    }
}
