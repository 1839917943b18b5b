using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// The "params" object of a geo map layer. Its members depend on the layer type and are only read
/// by the client, so they are kept as they come: every JSON member is held here and written back
/// unchanged.
/// </summary>
public sealed class Parameters
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Values { get; set; } = new();
}
