/*
 * Sort settings in export form, made of a sort type, an optional target field id and a
 * target-related flag.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemSortExportView : IImportable<DashboardItemSort>
{
    [JsonPropertyName("sortType")]
    public ConfigSortType SortType { get; set; }

    [JsonPropertyName("targetFieldId")]
    public int? TargetFieldId { get; set; }

    [JsonPropertyName("isTargetRelated")]
    public bool IsTargetRelated { get; set; }

    /// <summary>
    /// Builds the DashboardItemSort by copying the three properties directly. The mapper argument
    /// is not used, so AutoMapper profiles have no effect on this conversion.
    /// </summary>
    public DashboardItemSort Import(IMapper mapper)
    {
        return new DashboardItemSort
        {
            SortType = SortType,
            TargetFieldId = TargetFieldId,
            IsTargetRelated = IsTargetRelated
        };
    }
}
