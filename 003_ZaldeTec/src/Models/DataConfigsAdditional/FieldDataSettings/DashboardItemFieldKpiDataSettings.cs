/*
 * KPI-specific field data settings that reference one card sort through CardSortId.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;

public sealed class DashboardItemFieldKpiDataSettings : DashboardItemFieldBaseDataSettings, IExportable<DashboardItemKpiDataSettingsExportView>
{
	public int CardSortId { get; set; }
	
	public DashboardItemSort CardSort { get; set; }
	
	public DashboardItemKpiDataSettingsExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var exportView = mapper.Map<DashboardItemKpiDataSettingsExportView>(this);
		
		// CardSort is mapped separately through the DashboardItemSort map and replaces whatever
		// the first map set on that property.
		exportView.CardSort = mapper.Map<DashboardItemSortExportView>(CardSort);
		
		return exportView;
	}
}
