/*
 * Formula settings for a custom value: an optional id, the formula text, SQL mode, title and
 * expression id.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateCustomValueFormulaProperties {

    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Id { get; init; }

    [JsonPropertyName("formula")]
    public required string? Formula { get; init; }

    [JsonPropertyName("isSqlMode")]
    public required bool IsSqlMode { get; init; }

    [JsonPropertyName("title")]
    public required string? Title { get; init; }

    [JsonPropertyName("expressionId")]
    public required int? ExpressionId { get; init; }

}
