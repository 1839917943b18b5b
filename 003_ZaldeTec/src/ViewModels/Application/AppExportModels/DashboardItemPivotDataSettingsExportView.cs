/*
 * Pivot settings for one field: an optional sort, whether they apply to rows or columns, a key,
 * and a sortingColumnStack list of strings. Import maps them into a
 * DashboardItemFieldPivotDataSettings entity with AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemPivotDataSettingsExportView : IImportable<DashboardItemFieldPivotDataSettings>
{
    [JsonPropertyName("sort")]
    public DashboardItemSortExportView? Sort { get; set; }

    [JsonPropertyName("applyFor")]
    public RowOrColumnType ApplyFor { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; }

    [JsonPropertyName("sortingColumnStack")]
    public List<string> SortingColumnStack { get; set; }

    public DashboardItemFieldPivotDataSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemFieldPivotDataSettings>(this);
    }
}
