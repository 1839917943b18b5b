/*
 * Base for conditional displays: an id and a required source DashboardItemField referenced by id.
 */
using ZaldeTec.Database.Entities.DataConfigs;
namespace ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay.Abstract;

public abstract class ConditionalDisplay
{
	public int Id { get; set; }

	public DashboardItemField SourceField { get; set; }
	public int SourceFieldId { get; set; }
}
