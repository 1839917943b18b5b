/*
 * Extends ConditionalFormat with a Target value and an optional DashboardItemField. TargetFieldId
 * is null when no field is set.
 */
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigs;
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats.Abstract;

public abstract class TargetRelatedConditionalFormat : ConditionalFormat
{
	public DashboardItemField? TargetField { get; set; }
	public int? TargetFieldId { get; set; }
	
	public ConditionalFormatTargets Target { get; set; }
}
