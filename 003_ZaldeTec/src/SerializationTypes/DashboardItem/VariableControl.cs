/*
 * Refers to a variable control by id. Name is excluded from JSON.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.SerializationTypes.DashboardItem;

public sealed record VariableControl
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonIgnore]
    public string? Name { get; set; }
}
