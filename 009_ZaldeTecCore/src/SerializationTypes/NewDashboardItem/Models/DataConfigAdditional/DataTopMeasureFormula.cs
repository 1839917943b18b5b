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
    /// Type starts as formula and is replaced only if the JSON carries "type".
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

public sealed class DataTopMeasureFormulaValidator : AbstractValidator<DataTopNMeasureFormula>
{
    public DataTopMeasureFormulaValidator()
    {
        // The base measure-formula rules run on this same object, alongside the top-N rules below.
        RuleFor(x => x).SetValidator(new MeasureFormulaDataConfigItemPropertiesValidator());
        RuleFor(x => x.Type).NotNull();
        RuleFor(x => x.SortType).IsInEnum();
        // OtherAlias is checked only when MergeOther is true, so a null or empty alias passes when
        // merging is off.
        RuleFor(x => x.OtherAlias).NotEmpty().When(x => x.MergeOther).WithMessage("OtherAlias is required when MergeOther is true");
        // Zero or negative counts are rejected; the smallest accepted top-N is 1.
        RuleFor(x => x.Count).GreaterThan(0);
    }
}
