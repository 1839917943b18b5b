/*
 * Declares the JSON form of a format setting's source, each property under the snake_case key its
 * JsonPropertyName gives; every member is nullable, so a key missing from the JSON leaves it null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

/// <summary>
/// The field (or value formula) whose values a format setting is computed from.
/// </summary>
public sealed record ExternalAdminDashboardItemCreateRelationSourceField
{
    [JsonPropertyName("field_id")]
    public int? FieldId { get; init; }

    [JsonPropertyName("field_type")]
    public int? FieldType { get; init; }

    [JsonPropertyName("column")]
    public string? Column { get; init; }

    [JsonPropertyName("alias")]
    public string? Alias { get; init; }

    [JsonPropertyName("data_type")]
    public int? DataType { get; init; }

    /// <summary>
    /// The formula id and text sit beside the field id, and this record does not require either one
    /// to be set.
    /// </summary>
    [JsonPropertyName("value_formula_id")]
    public int? ValueFormulaId { get; init; }

    [JsonPropertyName("value_formula")]
    public string? ValueFormula { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }
}
