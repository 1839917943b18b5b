/*
 * Adds to the base rule its owning DashboardItemConditionalFormat and two optional fields,
 * MinField and MaxField. Export maps the entire rule through the caller's AutoMapper mapper, so
 * the view contains whatever that configured map copies.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules.Abstract;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.ConditionalFormattingRules;

public sealed class DashboardItemConditionalFormattingRule : ConditionalFormattingRule, IExportable<DashboardItemConditionalFormattingRuleExportView>
{
	public int DashboardItemConditionalFormatId { get; set; }
	public DashboardItemConditionalFormat DashboardItemConditionalFormat { get; set; }
	
	/// <summary>
	/// MinField and MaxField are independent: either one, both or neither may be set, and each id
	/// is null when its field is unset.
	/// </summary>
	public DashboardItemField? MinField { get; set; }
	public int? MinFieldId { get; set; }
	
	public DashboardItemField? MaxField { get; set; }
	public int? MaxFieldId { get; set; }

	
	public DashboardItemConditionalFormattingRuleExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return mapper.Map<DashboardItemConditionalFormattingRuleExportView>(this);
	}
}
