/*
 * One conditional formatting rule. Then holds raw JSON, and the formula, min and max field keys
 * use those JSON names. Key is never serialized.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed record ConditionalFormatRuleViewModel
{
    [JsonIgnore]
    public string Key { get; set; }

    public JsonDocument Then { get; set; }
    
    public int SortOrder { get; set; }

    [property: JsonPropertyName("formula")]
    public string FormulaFieldKey { get; set; }

    [property: JsonPropertyName("min")]
    public string MinFieldKey { get; set; } 

    [property: JsonPropertyName("max")]
    public string MaxFieldKey { get; set; } 
}
