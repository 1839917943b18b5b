/*
 * Wrapper binding the top-level "featureType" object to Feature; RestWebService reads its Title as
 * the layer title.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Resources;

public class FeatureResponse
{
    [JsonPropertyName("featureType")]
    public FeatureResource Feature { get; set; }
}
