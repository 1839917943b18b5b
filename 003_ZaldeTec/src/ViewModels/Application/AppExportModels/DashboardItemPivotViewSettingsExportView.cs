/*
 * Pivot view settings in export form: which column and row entries are open, drill-level limits
 * for each axis, an index, and whether measures sit in rows. AutoMapper maps them into a
 * DashboardItemPivotViewSettings entity.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemPivotViewSettingsExportView : IImportable<DashboardItemPivotViewSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Initializers supply defaults for keys the JSON omits, namely empty lists for both lists and
    /// -1 for Index. An explicit JSON null still sets the lists to null.
    /// </summary>
    [JsonPropertyName("openColumns")]
    public List<string>? OpenColumns { get; set; } = new();

    [JsonPropertyName("openRows")]
    public List<string>? OpenRows { get; set; } = new();

    [JsonPropertyName("index")]
    public int Index { get; set; } = -1;

    [JsonPropertyName("maxDrillLevelColumns")]
    public int MaxDrillLevelColumns { get; set; }

    [JsonPropertyName("maxDrillLevelRows")]
    public int MaxDrillLevelRows { get; set; }

    [JsonPropertyName("measuresInRows")]
    public bool MeasuresInRows { get; set; }

    public DashboardItemPivotViewSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemPivotViewSettings>(this);
    }
}
