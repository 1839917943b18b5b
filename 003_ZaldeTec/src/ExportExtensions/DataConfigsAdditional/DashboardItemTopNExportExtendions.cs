/*
 * Builds the top-N export view by hand, copying the id, count, merge flag, alias for merged rows
 * and sort type straight from the entity.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemTopN = ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemTopN;
using DashboardItemTopNExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemTopNExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional;

public static class DashboardItemTopNExportExtendions
{
    public static DashboardItemTopNExportView Export(this DashboardItemTopN topN, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // The five properties are copied one to one. Any other property on the view stays at its
        // default, since no mapping profile is involved.
        var exportView = new DashboardItemTopNExportView
        {
            Id = topN.Id,
            Count = topN.Count,
            MergeOther = topN.MergeOther,
            OtherAlias = topN.OtherAlias,
            SortType = topN.SortType
        };

        return exportView;
    }
}
