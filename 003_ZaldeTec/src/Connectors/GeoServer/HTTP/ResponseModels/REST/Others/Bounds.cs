/*
 * Bounding box with minimum and maximum coordinates; the CRS is kept as a raw JSON document rather
 * than a typed model.
 */
using System.Text.Json;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Others;

public class Bounds
{
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public JsonDocument Crs { get; set; }
}
