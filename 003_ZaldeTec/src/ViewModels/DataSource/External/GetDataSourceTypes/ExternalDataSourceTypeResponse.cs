using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSource.External.GetDataSourceTypes;

/// <summary>
/// Ответ со списком типов источников данных для внешнего API
/// </summary>
/// <param name="Id">ID типа источника данных</param>
/// <param name="Title">Название источника данных</param>
/// <param name="Category">Категория типа</param>
/// <param name="AllowsDirect">Доступен ли источник данных для прямого подключения</param>
public sealed record ExternalDataSourceTypeResponse(
    [property: JsonPropertyName("id")] int Id,
    string Title,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("allows_direct")] bool AllowsDirect);
