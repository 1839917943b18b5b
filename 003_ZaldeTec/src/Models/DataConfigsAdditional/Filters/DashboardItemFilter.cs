/*
 * Joins a dashboard item to a dimension filter, and exports the join through AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.Filters;

public sealed class DashboardItemFilter : IExportable<DashboardItemFilterExportView>
{
    public int Id { get; set; }

    public int DashboardItemId { get; set; }

    public DashboardItem DashboardItem { get; set; }

    public int FilterId { get; set; }

    public DimensionFilter Filter { get; set; }

    public DashboardItemFilterExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // Whether the nested Filter appears in the output depends on the map configuration, not on
        // settings.
        return mapper.Map<DashboardItemFilterExportView>(this);
    }
}
