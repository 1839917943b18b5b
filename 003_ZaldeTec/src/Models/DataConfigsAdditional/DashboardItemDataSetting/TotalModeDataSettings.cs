/*
 * Stores how totals are computed for a dashboard item: a mode type, a totals mode and an optional
 * field.
 */
using ZaldeTec.Database.Models.Enums;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.Enums;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;

public sealed class TotalModeDataSettings : IExportable<TotalModeDataSettingsExportView>
{
	[Key]
	public int Id { get; set; }
	/// <summary>
	/// Marked required, so an object initializer must set it. Export reads the dashboard item id
	/// through it.
	/// </summary>
	public required DashboardItemDataSettings DashboardItemDataSettings { get; set; }
	
	public TotalsModeType ModeType { get; set; }
	public TotalsMode TotalMode { get; set; }

	public DashboardItemField? DashboardItemField { get; set; }
	public int? DashboardItemFieldId { get; set; }
	
	/// <summary>
	/// Builds the view by hand instead of mapping it. DashboardItemId comes from the parent
	/// settings row, so that navigation must be loaded before the call.
	/// </summary>
	public TotalModeDataSettingsExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return new TotalModeDataSettingsExportView
		{
			DashboardItemId = DashboardItemDataSettings.DashboardItemId,
			DashboardItemFieldId = DashboardItemFieldId,
			ModeType = ModeType,
			TotalMode = TotalMode
		};
	}
}
