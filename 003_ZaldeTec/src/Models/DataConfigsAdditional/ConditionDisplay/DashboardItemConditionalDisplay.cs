/*
 * A conditional display that belongs to one dashboard item. Export hands the whole object to the
 * caller's AutoMapper mapper, so the contents of the view depend on how that mapper's map is
 * configured.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay.Abstract;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay;

public sealed class DashboardItemConditionalDisplay : ConditionalDisplay, IExportable<DashboardItemConditionalDisplayExportView>
{
	public DashboardItem DashboardItem { get; set; }
	public int DashboardItemId { get; set; }
	
	public DashboardItemConditionalDisplayExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return mapper.Map<DashboardItemConditionalDisplayExportView>(this);
	}
}
