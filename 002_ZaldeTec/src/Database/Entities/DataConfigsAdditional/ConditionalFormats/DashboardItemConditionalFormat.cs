/*
 * A target-related conditional format that belongs to one dashboard item through DashboardItemId.
 * It holds the rules that point back to it by their format id.
 */
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats.Abstract;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

public sealed class DashboardItemConditionalFormat : TargetRelatedConditionalFormat
{
	public DashboardItem DashboardItem { get; set; }
	public int DashboardItemId { get; set; }

	public ICollection<DashboardItemConditionalFormattingRule> Rules { get; set; }
}
