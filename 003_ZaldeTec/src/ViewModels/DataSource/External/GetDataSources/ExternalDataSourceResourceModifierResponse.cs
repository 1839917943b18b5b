namespace ZaldeTec.ViewModels.DataSource.External.GetDataSources;

/// <summary>
/// Ответ со списком моделей доступа источника данных для внешнего API
/// </summary>
public sealed record ExternalDataSourceResourceModifierResponse
{
/// <summary>
/// МД5-хэш модели доступа источника данных
/// </summary>
public string? Self { get; init; }

/// <summary>
/// Список с хэшами дочерних моделей доступа
/// </summary>
public Dictionary<string, string>? Children { get; init; }

/// <summary>
/// МД5-хэш родительской модели доступа
/// </summary>
public string? Parent { get; init; }
};
