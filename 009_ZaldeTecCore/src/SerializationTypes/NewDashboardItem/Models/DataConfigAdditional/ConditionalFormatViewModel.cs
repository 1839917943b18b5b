/*
 * Nests conditional formatting by target field. Each target carries a list of data-related
 * formats, while the property key, field key and column alias are kept out of JSON.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class ConditionalFormatViewModel
{
    [JsonIgnore]
    public string GraphConfigPropertyKey { get; set; }
    
    public List<TargetFieldRelatedConditionalFormatViewModel> TargetRelated { get; set; }
}

public sealed class TargetFieldRelatedConditionalFormatViewModel
{
    [JsonIgnore]
    public string FieldKey { get; set; }

    [JsonIgnore]
    public string ColumnAlias { get; set; }

    public List<DataRelatedConditionalFormatViewModel> DataRelated { get; set; }
}
