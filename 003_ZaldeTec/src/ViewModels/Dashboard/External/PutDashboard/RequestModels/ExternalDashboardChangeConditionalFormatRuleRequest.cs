/*
 * Holds one conditional formatting rule for JSON: a raw JSON result, a sort position, and optional
 * formula, min and max field keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeConditionalFormatRuleRequest
{
    /// <summary>
    /// The serializer never reads or writes this, so code must assign it.
    /// </summary>
    [JsonIgnore]
    public string Key { get; init; } = null!;

    public JsonDocument Then { get; init; } = null!;

    public int SortOrder { get; init; }

    [JsonPropertyName("formula")]
    public string? FormulaFieldKey { get; init; }

    [JsonPropertyName("min")]
    public string? MinFieldKey { get; init; }

    [JsonPropertyName("max")]
    public string? MaxFieldKey { get; init; }
}
