using System.Text.Json;
using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget's position and size, with the settings of its kind (container, image,
/// button, pivot, map, variable control). Import maps only the base settings; the importer creates
/// the kind settings itself.
/// </summary>
public sealed class DashboardItemBaseViewSettingsExportView : IImportable<DashboardItemBaseViewSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("zIndex")]
    public int ZIndex { get; set; }

    [JsonPropertyName("explorations")]
    public JsonDocument? Explorations { get; set; }

    [JsonPropertyName("containerViewSetting")]
    public DashboardItemContainerViewSettingExportView? ContainerViewSetting { get; set; }

    [JsonPropertyName("imageViewSettings")]
    public DashboardItemImageViewSettingsExportView? ImageViewSettings { get; set; }

    [JsonPropertyName("buttonViewSettings")]
    public DashboardItemButtonViewSettingsExportView? ButtonViewSettings { get; set; }

    [JsonPropertyName("pivotViewSettings")]
    public DashboardItemPivotViewSettingsExportView? PivotViewSettings { get; set; }

    [JsonPropertyName("geoAnalViewSettings")]
    public DashboardItemGeoAnalViewSettingsExportView? GeoAnalViewSettings { get; set; }

    [JsonPropertyName("variableControlViewSettings")]
    public DashboardItemVariableControlViewSettingsExportView? VariableControlViewSettings { get; set; }

    public DashboardItemBaseViewSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemBaseViewSettings>(this);
    }
}
