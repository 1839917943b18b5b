using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.SerializationTypes;
using System.Text.Json;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Repositories.RepositoryModel;

/// <summary>
/// Базовая модель для хранения настроек для вьюшек dashboard items. Считает общие параметры: <see cref="DashboardItemId"/>, <see cref="X"/>, <see cref="Width"/>, <see cref="ZIndex"/>
/// </summary>
public record BaseViewSettingsRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }

    public int DashboardItemId { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public int ZIndex { get; set; }

    /// <summary>
    /// JsonDocument is IDisposable, and record equality compares it by reference, not by JSON
    /// content.
    /// </summary>
    public JsonDocument? Exploration { get; set; }
}

/// <summary>
/// Модель для хранения настроек для ContainerView
/// </summary>
public sealed record ContainerViewSettingsRepositoryModel : BaseViewSettingsRepositoryModel
{
    public int SelectedTabIndex { get; set; }
    public int SortOrder { get; set; }
}

public sealed record PivotViewSettingsRepositoryModel : BaseViewSettingsRepositoryModel
{
    public SerializationTypes.DashboardItem.DrillState DataDrill { get; set; }
    public SerializationTypes.DashboardItem.MeasuresPosition MeasuresPosition { get; set; }
}

public sealed record GeoViewSettingsRepositoryModel : BaseViewSettingsRepositoryModel
{
    /// <summary>
    /// Record equality compares this list by reference, so matching layer contents don't make two
    /// records equal.
    /// </summary>
    public List<Database.Models.DashboardItem.Geo.GeoMapVisualizationStructureItem> GeoLayers { get; set; }
}

/// <summary>
/// Uploads is an array, so record equality compares it by reference, not element by element.
/// </summary>
public sealed record ImageViewSettingsRepositoryModel : BaseViewSettingsRepositoryModel
{
    public int ImageViewSettingsId { get; set; }

    /// <summary>
    /// Идентификаторы картинок из облака
    /// </summary>
    public string[] Uploads { get; set; }
}

/// <summary>
/// Unsealed, unlike the container, pivot, geo and image records, so other settings types can derive
/// from it.
/// </summary>
public record VariableControlViewSettingsRepositoryModel : BaseViewSettingsRepositoryModel
{
    public int? VariableId { get; set; }

    /// <summary>
    /// Выражение <see cref="Expression"/> - значения переменной
    /// </summary>
    public Expression Expression { get; set; }
}

public record ButtonViewSettingsRepositoryModel : BaseViewSettingsRepositoryModel
{
    public int ButtonViewSettingsId { get; set; }
}
