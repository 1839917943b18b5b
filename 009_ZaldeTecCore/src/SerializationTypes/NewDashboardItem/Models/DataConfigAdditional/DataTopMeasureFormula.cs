/*
 * Describes a formula measure used as a top-N setting. It extends the measure-formula properties
 * with the JSON fields type, sort, merge_other, other_alias and count. It implements IDataTopN so
 * it can be held in DataTopProperties.Properties.
 */
using FluentValidation;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed record DataTopNMeasureFormula : MeasureFormulaDataConfigItemProperties, IDataTopN
{
    /// <summary>
    /// Type starts as formula, so an instance read from JSON that has no type key still holds
    /// formula.
    /// </summary>
    public DataTopNMeasureFormula() : base() => Type = TypePropertiesValue.formula;

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TypePropertiesValue Type { get; set; }

    [JsonPropertyName("sort")]
    [JsonConverter(typeof(UpperCaseEnumConverter<ConfigSortType>))]
    public ConfigSortType SortType { get; set; }

    [JsonPropertyName("merge_other")]
    public bool MergeOther { get; set; }

    [JsonPropertyName("other_alias")]
    public string OtherAlias { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }
}
