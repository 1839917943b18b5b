/*
 * A data-settings row tied to one dashboard item by DashboardItemId, which TotalModeDataSettings
 * references.
 */
using System.ComponentModel.DataAnnotations;
namespace ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;

public sealed class DashboardItemDataSettings
{
	[Key]
	public int Id { get; set; }
	
	public DashboardItem DashboardItem { get; set; }
	public int DashboardItemId { get; set; }
}
