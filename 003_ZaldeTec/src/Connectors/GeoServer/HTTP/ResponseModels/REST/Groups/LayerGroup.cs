using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Others;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Groups;

/// <summary>
/// A layer group: its name, title and the layers and groups it publishes.
/// </summary>
public class LayerGroup
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("publishables")]
    public Publishables Publishables { get; set; }
}
