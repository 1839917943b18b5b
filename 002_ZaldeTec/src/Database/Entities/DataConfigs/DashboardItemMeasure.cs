/*
 * Describes one measure of a dashboard item: its MeasureType and an optional Expression, whose id
 * is null when unset.
 */
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigs;
namespace ZaldeTec.Database.Entities.DataConfigs;

public sealed class DashboardItemMeasure
{
	public int Id { get; set; }
	
	public int? ExpressionId { get; set; }
	public Expression? Expression { get; set; }
	
	public MeasureType MeasureType { get; set; }
}
