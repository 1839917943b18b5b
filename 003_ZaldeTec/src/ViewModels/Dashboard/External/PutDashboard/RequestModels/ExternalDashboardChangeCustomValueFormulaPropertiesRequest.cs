/*
 * Carries a custom formula's id, text, SQL-mode flag, title and expression id under fixed JSON
 * names.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeCustomValueFormulaPropertiesRequest
{
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Id { get; init; }

    [JsonPropertyName("formula")]
    public string? Formula { get; init; }

    [JsonPropertyName("isSqlMode")]
    public bool IsSqlMode { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("expressionId")]
    public int? ExpressionId { get; init; }
}
