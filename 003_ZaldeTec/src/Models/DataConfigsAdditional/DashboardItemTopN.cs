/*
 * Keeps a top-N setting for a dashboard item field, made of a count, a sort type, a merge flag and
 * an alias string, and exports it through AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional;

public sealed class DashboardItemTopN : IExportable<DashboardItemTopNExportView>
{
    public int Id { get; set; }

    public int DashboardItemFieldId { get; set; }

    public DashboardItemField DashboardItemField { get; set; }

    public int Count { get; set; }

    public bool MergeOther { get; set; }

    public string OtherAlias { get; set; }

    public ConfigSortType SortType { get; set; }

    public DashboardItemTopNExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // Mapping is left wholly to the AutoMapper configuration, whatever settings are passed.
        return mapper.Map<DashboardItemTopNExportView>(this);
    }
}
