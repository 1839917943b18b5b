/*
 * Models conditional formatting as a graph-config key holding target fields, each holding
 * data-related rule sets; keys and column aliases are marked JsonIgnore, so only the nested lists
 * reach JSON.
 */
using System.Text.Json.Serialization;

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
