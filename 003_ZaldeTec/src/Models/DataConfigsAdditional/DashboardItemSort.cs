/*
 * Gives a dashboard item field a sort type, an optional target field and a target-related flag,
 * and exports the whole object through AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional;

public sealed class DashboardItemSort : IExportable<DashboardItemSortExportView>
{
    public int Id { get; set; }

    public int DashboardItemFieldId { get; set; }

    public DashboardItemField DashboardItemField { get; set; }

    public ConfigSortType SortType { get; set; }

    /// <summary>
    /// Null when the sort has no target field.
    /// </summary>
    public int? TargetFieldId { get; set; }

    public DashboardItemField TargetField { get; set; }

    public bool IsTargetRelated { get; set; }

    public DashboardItemSortExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // The map configuration decides which fields are copied; settings do not change the
        // result.
        return mapper.Map<DashboardItemSortExportView>(this);
    }
}
