/*
 * Adds to the base rule its owning LineSettingsConditionalFormat, referenced by
 * LineSettingsConditionalFormatId.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules.Abstract;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.ConditionalFormattingRules;

public sealed class LineSettingsConditionalFormattingRule : ConditionalFormattingRule, IExportable<LineSettingsConditionalFormattingRuleExportView>
{
	public int LineSettingsConditionalFormatId { get; set; }
	public LineSettingsConditionalFormat LineSettingsConditionalFormat { get; set; }
	
	/// <summary>
	/// Returns whatever the caller's configured AutoMapper map produces from this rule, including
	/// the inherited key, the Then payload, the sort order and the source field.
	/// </summary>
	public LineSettingsConditionalFormattingRuleExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return mapper.Map<LineSettingsConditionalFormattingRuleExportView>(this);
	}
}
