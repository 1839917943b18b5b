/*
 * Carries a custom value's formula, title, expression id and SQL-mode flag. Only id is dropped
 * from JSON when null, while a null formula, title or expressionId is written out explicitly.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

using System.Text.Json.Serialization;

public sealed record ExternalDashboardItemCustomValueFormulaPropertiesResponse
{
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
