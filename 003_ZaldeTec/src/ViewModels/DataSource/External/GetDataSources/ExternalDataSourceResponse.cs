using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSource.External.GetDataSources;

/// <summary>
/// Ответ со списком источников данных для внешнего API
/// </summary>
public sealed record ExternalDataSourceResponse
{
/// <summary>
/// ID источника данных
/// </summary>
public int Id { get; init; }

/// <summary>
/// Название источника данных
/// </summary>
public string Name { get; init; } = null!;

/// <summary>
/// Описание источника данных
/// </summary>
public string? Description { get; init; }

/// <summary>
/// Название типа источника данных
/// </summary>
[JsonPropertyName("dataSourceType")]
public string Type { get; init; } = null!;

/// <summary>
/// Имя владельца источника данных
/// </summary>
public string OwnerName { get; init; } = null!;

/// <summary>
/// Дата создания источника данных
/// </summary>
[JsonPropertyName("dateCreated")]
public DateTime CreateDate { get; init; }

/// <summary>
/// ID категории источника данных
/// </summary>
public int Category { get; init; }

/// <summary>
/// ID типа источника данных
/// </summary>
public ExternalDataSourceType? DataSourceTypeId { get; init; }

/// <summary>
/// Модель доступа к источнику данных
/// </summary>
/// <return>Модель доступа источника данных для внешнего API</return>
public ExternalDataSourceResourceModifierResponse? AccessModifiers { get; init; }

/// <summary>
/// Наличие наборов данных непосредственного подключения
/// </summary>
[JsonPropertyName("hasDirect")]
public bool HasDirectDataSets { get; init; }

/// <summary>
/// Наличие наборов данных загрузки
/// </summary>
[JsonPropertyName("hasLoadable")]
public bool HasLoadableDataSets { get; init; }
}
