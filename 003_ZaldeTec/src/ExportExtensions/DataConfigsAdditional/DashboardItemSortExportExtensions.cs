/*
 * Builds a sort export view by hand from the sort entity, copying only the sort type, the target
 * field id and the target-related flag.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemSort = ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemSort;
using DashboardItemSortExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemSortExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional;

public static class DashboardItemSortExportExtensions
{
    public static DashboardItemSortExportView Export(this DashboardItemSort sort, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // Only these three properties are set. Any other property the view declares keeps its
        // default value, because the mapper is not used here.
        var exportView = new DashboardItemSortExportView
        {
            SortType = sort.SortType,
            TargetFieldId = sort.TargetFieldId,
            IsTargetRelated = sort.IsTargetRelated
        };

        return exportView;
    }
}
