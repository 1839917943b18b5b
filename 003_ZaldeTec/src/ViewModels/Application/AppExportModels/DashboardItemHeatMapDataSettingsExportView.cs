/*
 * Heat-map settings for one field, holding only the axis they apply to. The property ApplyForAxis
 * is written as "axis" in JSON, and AutoMapper builds the settings entity from it.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemHeatMapDataSettingsExportView : IImportable<DashboardItemFieldHeatMapDataSettings>
{
    [JsonPropertyName("axis")]
    public SortAxis ApplyForAxis { get; set; }

    public DashboardItemFieldHeatMapDataSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemFieldHeatMapDataSettings>(this);
    }
}
