/*
 * Immutable record for one conditional format rule, with short JSON names for its formula, min and
 * max keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemConditionalFormatRuleResponse
{
    /// <summary>
    /// A plain JsonIgnore excludes Key from both serialization and deserialization, so only code
    /// can set it.
    /// </summary>
    [JsonIgnore]
    public string Key { get; init; }

    public JsonDocument Then { get; init; }

    public int SortOrder { get; init; }

    [JsonPropertyName("formula")]
    public string FormulaFieldKey { get; init; }

    [JsonPropertyName("min")]
    public string MinFieldKey { get; init; }

    [JsonPropertyName("max")]
    public string MaxFieldKey { get; init; }
}
