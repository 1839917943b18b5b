/*
 * Wrapper for a coverage detail response: the "coverage" object becomes a CoverageResource, whose
 * Title is used as the layer title.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Resources;

public class CoverageResponse
{
    [JsonPropertyName("coverage")]
    public CoverageResource Coverage { get; set; }
}
