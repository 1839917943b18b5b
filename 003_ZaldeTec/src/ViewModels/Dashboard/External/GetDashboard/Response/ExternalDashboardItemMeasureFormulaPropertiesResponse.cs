/*
 * Field properties for a measure built from a formula, with the formula text, a SQL-mode flag and
 * a title; the record is not sealed, so other records may derive from it.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public record ExternalDashboardItemMeasureFormulaPropertiesResponse
    : ExternalDashboardItemFieldPropertiesResponse
{
    /// <summary>
    /// Required but nullable: when Id is null, the "id" key is left out of the written JSON rather
    /// than written as null.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required int? Id { get; init; }

    [JsonPropertyName("formula")]
    public required string Formula { get; init; }

    [JsonPropertyName("isSqlMode")]
    public required bool IsSqlMode { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }
}
