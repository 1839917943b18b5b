/*
 * Formatting rule that belongs to one dashboard item conditional format and can be bounded by
 * fields that supply its minimum and maximum values.
 */
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;

public sealed class DashboardItemConditionalFormattingRule : Abstract.ConditionalFormattingRule
{
    public int DashboardItemConditionalFormatId { get; set; }
    public DashboardItemConditionalFormat DashboardItemConditionalFormat { get; set; }
    
    /// <summary>
    /// Мин. значение
    /// </summary>
    public DashboardItemField MinField { get; set; }
    /// <summary>
    /// Both bound keys are nullable, so a rule may have a min field, a max field, both or neither.
    /// </summary>
    public int? MinFieldId { get; set; }

    /// <summary>
    /// Макс. значение
    /// </summary>
    public DashboardItemField MaxField { get; set; }
    public int? MaxFieldId { get; set; }
}
