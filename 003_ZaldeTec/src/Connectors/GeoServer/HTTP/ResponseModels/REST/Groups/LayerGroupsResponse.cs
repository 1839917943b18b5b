using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Groups;

/// <summary>
/// GET /rest/layergroups (or a workspace's layergroups): links to the layer groups.
/// </summary>
public class LayerGroupsResponse
{
    [JsonPropertyName("layerGroups")]
    public LayerGroupsResponseNesting Nesting { get; set; }
}

public class LayerGroupsResponseNesting
{
    [JsonPropertyName("layerGroup")]
    public List<GeoLink> LayerGroups { get; set; }
}
