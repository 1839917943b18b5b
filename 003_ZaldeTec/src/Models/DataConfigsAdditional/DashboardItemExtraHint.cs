/*
 * Attaches a keyed hint with an order number to a dashboard item field, and exports by passing the
 * whole object to AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional;

public class DashboardItemExtraHint : IExportable<DashboardItemExtraHintExportView>
{
    public int Id { get; set; }

    public int DashboardItemFieldId { get; set; }

    public DashboardItemField DashboardItemField { get; set; }

    public int Order { get; set; }

    public string Key { get; set; }

    public DashboardItemExtraHintExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // Output comes only from the configured map; settings do not change it.
        return mapper.Map<DashboardItemExtraHintExportView>(this);
    }
}
