/*
 * Layer link that also carries a title; sealed, so nothing derives from it.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;

namespace ZaldeTec.DTOs.GeoServersDTOs.Layers
{
    public sealed class LayerDto : LayerLinkDto
    {
        public string Title { get; set; }
    }
}
