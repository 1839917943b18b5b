/*
 * Describes one conditional formatting rule: a raw JSON payload, a sort position and optional
 * field keys written as formula, min and max.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateConditionalFormatRule {

    /// <summary>
    /// Excluded from JSON, so this key exists only on objects built in code.
    /// </summary>
    [JsonIgnore]
    public required string Key { get; init; }

    /// <summary>
    /// Kept as a parsed JsonDocument so any JSON shape passes through unchanged.
    /// </summary>
    public required JsonDocument Then { get; init; }

    public required int SortOrder { get; init; }

    [JsonPropertyName("formula")]
    public string? FormulaFieldKey { get; init; }

    [JsonPropertyName("min")]
    public string? MinFieldKey { get; init; }

    [JsonPropertyName("max")]
    public string? MaxFieldKey { get; init; }

}
