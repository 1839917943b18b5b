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
    /// Adds the pivot target: the row-or-column choice, the pivot key and the column stack path the
    /// sort applies to.
    /// </summary>
    public sealed record PivotSortMeasureFormulaProperties : SortMeasureFormulaProperties, IPivotSortSettings
    {
        [JsonPropertyName("apply_for")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public RowOrColumnType ApplyFor { get; set; }
        [JsonPropertyName("pivot_key")]
        public string Key { get; set; }
        [JsonPropertyName("pivot_column_stack")]
        public List<string> SortingColumnStack { get; set; }
    }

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
    /// Heat-map sorting exists only for dimensions and records which axis the sort applies to.
    /// </summary>
    public sealed record HeatMapSortDimensionProperties : SortDimensionProperties, IHeatMapSortSettings
    {
        [JsonPropertyName("axis")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public SortAxis ApplyForAxis { get; set; }
    }

    public sealed class SortMeasureFormulaDataConfigItemPropertiesValidator : AbstractValidator<SortMeasureFormulaProperties>
    {
        public SortMeasureFormulaDataConfigItemPropertiesValidator()
        {
            // Runs the inherited measure/formula rules on the same object first, so one validator
            // covers both the base fields and the sort fields.
            RuleFor(r => r).SetValidator(new MeasureFormulaDataConfigItemPropertiesValidator());
            RuleFor(r => r.SortType)
                .IsInEnum().NotNull();
            // A measure or formula sort entry passes only when its "type" is formula; any other
            // value fails.
            RuleFor(r => r.Type)
                .NotNull()
                .Equal(TypePropertiesValue.formula);
        }
    }
    public sealed class SortDimensionFormulaDataConfigItemPropertiesValidator : AbstractValidator<SortDimensionProperties>
    {
        public SortDimensionFormulaDataConfigItemPropertiesValidator()
        {
            RuleFor(r => r).SetValidator(new DimensionDataConfigItemPropertiesValidator());
            RuleFor(r => r.SortType)
                .IsInEnum().NotNull();
            // A dimension sort entry passes only when its "type" is field.
            RuleFor(r => r.Type)
                .Equal(TypePropertiesValue.field);
        }
    }

    public sealed class SortPropertiesValidator : AbstractValidator<SortProperties>
    {
        public SortPropertiesValidator()
        {
            // Only checks that the wrapper is tagged sort and carries non-null Properties; what
            // Properties holds is not validated by this validator.
            RuleFor(dtp => dtp.Type)
                .IsInEnum()
                .Equal(TypeDataConfigItemValue.sort);

            RuleFor(dtp => dtp.Properties)
                .NotNull();
        }
    }

}
