/*
 * Places either a dimension or a measure on a dashboard item, with a schema type, an optional
 * flat-data key, a title, an order and a system flag.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.Models.Enums;
namespace ZaldeTec.Database.Entities.DataConfigs;

/// <summary>
/// This unique index forbids two fields of the same dashboard item from sharing one combination of
/// dimension id and measure id.
/// </summary>
[Index(nameof(DashboardItemId), nameof(DashboardItemDimensionId), nameof(DashboardItemMeasureId), IsUnique = true)]
public sealed class DashboardItemField
{
	public int Id { get; set; }
	
	public GraphDataConfigSchemaType Type { get; set; }
	public string? FlatDataKey { get; set; }
	
	public int? DashboardItemDimensionId { get; set; }
	public DashboardItemDimension? DashboardItemDimension { get; set; }
	
	public int? DashboardItemMeasureId { get; set; }
	public DashboardItemMeasure? DashboardItemMeasure { get; set; }
	
	public int DashboardItemId { get; set; }
	public DashboardItem DashboardItem { get; set; }
	
	public string? Title { get; set; }
	
	public bool IsSystem { get; set; }
	public int? Order { get; set; }
}
