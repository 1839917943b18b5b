/*
 * Base for the rules of each format: a key, a Then JSON payload stored as jsonb, a sort order, and
 * a required source DashboardItemField referenced by id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using ZaldeTec.Database.Entities.DataConfigs;
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules.Abstract;

public abstract class ConditionalFormattingRule
{
	public int Id { get; set; }
	
	public string Key { get; set; }
	
	[Column(TypeName = "jsonb")]
	public JsonDocument Then { get; set; }
	
	public int SortOrder { get; set; }

	public DashboardItemField SourceField { get; set; }
	public int SourceFieldId { get; set; }
}
