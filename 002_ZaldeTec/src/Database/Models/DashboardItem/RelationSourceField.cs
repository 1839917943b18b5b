using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem;

/// <summary>
/// The field or formula a <see cref="FormatSetting"/> takes its values from: the members of
/// RelationEnabledConditionField (FieldId, FieldType, Column, Alias, DataType) and of
/// RelationEnabledConditionFormula (ValueFormulaId, ValueFormula, Title), under the same JSON names.
/// </summary>
public class RelationSourceField
{
    [JsonPropertyName("field_id")]
    public int? FieldId { get; set; }

    [JsonPropertyName("field_type")]
    public int? FieldType { get; set; }

    [JsonPropertyName("column")]
    public string? Column { get; set; }

    [JsonPropertyName("alias")]
    public string? Alias { get; set; }

    [JsonPropertyName("data_type")]
    public int? DataType { get; set; }

    [JsonPropertyName("value_formula_id")]
    public int? ValueFormulaId { get; set; }

    [JsonPropertyName("value_formula")]
    public string? ValueFormula { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }
}
