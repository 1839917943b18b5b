/*
 * Adds no members to GeoLink; LayerDto derives from it to add a title.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;

namespace ZaldeTec.DTOs.GeoServersDTOs.Layers
{
    public class LayerLinkDto : GeoLink
    {
    }
}
