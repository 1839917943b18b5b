/*
 * Links a dashboard item to one of its fields with a sort order, and exports itself by handing the
 * whole object to AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional;

public class DashboardItemDrillState : IExportable<DashboardItemDrillStateExportView>
{
    public int Id { get; set; }

    public int DashboardItemId { get; set; }

    public DashboardItem DashboardItem { get; set; }

    public int DashboardItemFieldId { get; set; }

    public DashboardItemField DashboardItemField { get; set; }

    public int SortOrder { get; set; }

    public DashboardItemDrillStateExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // The configured map alone decides the output; the settings argument does not change it.
        return mapper.Map<DashboardItemDrillStateExportView>(this);
    }
}
