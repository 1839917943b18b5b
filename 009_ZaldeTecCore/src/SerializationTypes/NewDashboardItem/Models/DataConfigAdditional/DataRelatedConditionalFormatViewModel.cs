/*
 * Pairs a data value, excluded from JSON, with its conditional-format rules and optional target,
 * both handled by custom converters.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ConditionalFormat;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class DataRelatedConditionalFormatViewModel
{
    [JsonIgnore]
    public string Data { get; set; }

    [JsonConverter(typeof(ConditionalFormatRuleViewModelConverter))]
    public List<ConditionalFormatRuleViewModel> Rules { get; set; }


    /// <summary>
    /// A null target is left out of written JSON, and a present one is written through its own
    /// converter.
    /// </summary>
    [JsonConverter(typeof(ConditionalFormatTargetsConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConditionalFormatTargets? Target { get; set; }
}
