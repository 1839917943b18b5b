/*
 * Graph vertex with a name and an optional title.
 */
namespace ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer
{
    public class LayerGraphVertex
    {
        public string Name { get; set; }
        public string? Title { get; set; }
    }
}
