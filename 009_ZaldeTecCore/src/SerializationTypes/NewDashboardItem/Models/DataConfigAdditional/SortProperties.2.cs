/*
 * Models the JSON for sort settings on data config items. A measure/formula record and a dimension
 * record each add a sort direction and a type to their base item properties. Sealed pivot and
 * heat-map records extend these with where the sort applies. Every member is a settable property
 * bound through System.Text.Json attributes, so the JSON names must match the payload exactly.
 */
using FluentValidation;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional
{
    public record SortMeasureFormulaProperties : MeasureFormulaDataConfigItemProperties, ISortProperties
    {
        /// <summary>
        /// The sort direction uses UpperCaseEnumConverter, while type uses the standard
        /// JsonStringEnumConverter, so the two enums are not serialized the same way.
        /// </summary>
        [JsonPropertyName("sort")]
        [JsonConverter(typeof(UpperCaseEnumConverter<ConfigSortType>))]
        public ConfigSortType SortType { get; set; }

        [JsonPropertyName("type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public TypePropertiesValue Type { get; set; }

    }

    public record SortDimensionProperties : DimensionDataConfigItemProperties, ISortProperties
    {
        [JsonPropertyName("sort")]
        [JsonConverter(typeof(UpperCaseEnumConverter<ConfigSortType>))]
        public ConfigSortType SortType { get; set; }

        [JsonPropertyName("type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public TypePropertiesValue Type { get; set; }

    }

    /// <summary>
    /// Pivot sorting adds the row-or-column choice, the pivot key and the list stored under
    /// pivot_column_stack.
    /// </summary>
    public sealed record PivotSortMeasureFormulaProperties : SortMeasureFormulaProperties, IPivotSortSettings
    {
        [JsonPropertyName("apply_for")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public RowOrColumnType ApplyFor { get; set; }
        /// <summary>
        /// Key and SortingColumnStack have no converter or default, so if the JSON member is absent
        /// they stay null.
        /// </summary>
        [JsonPropertyName("pivot_key")]
        public string Key { get; set; }
        [JsonPropertyName("pivot_column_stack")]
        public List<string> SortingColumnStack { get; set; }
    }

    /// <summary>
    /// Matches the measure pivot record field for field, so a renamed JSON member must be changed
    /// in both records.
    /// </summary>
    public sealed record PivotSortDimensionProperties : SortDimensionProperties, IPivotSortSettings
    {
        [JsonPropertyName("apply_for")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public RowOrColumnType ApplyFor { get; set; }
        [JsonPropertyName("pivot_key")]
        public string Key { get; set; }
        [JsonPropertyName("pivot_column_stack")]
        public List<string> SortingColumnStack { get; set; }
    }
    /// <summary>
    /// Heat maps choose only an axis and carry no pivot key or column stack.
    /// </summary>
    public sealed record HeatMapSortDimensionProperties : SortDimensionProperties, IHeatMapSortSettings
    {
        [JsonPropertyName("axis")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public SortAxis ApplyForAxis { get; set; }
    }

}
