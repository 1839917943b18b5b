namespace ZaldeTec.ViewModels.DataSource.External.GetDataSourceTypes;

/// <summary>
/// Маппер для ответа со списком типов источников данных для внешнего API
/// </summary>
internal static class ExternalDataSourceTypeResponseMapper
{
/// <summary>
/// Маппинг из <see cref="DataSourceTypeViewModel"/> в <see cref="ExternalDataSourceTypeResponse"/>
/// </summary>
/// <param name="type">Модель ответа со списком типов источников данных</param>
/// <returns>Ответ со списком типов источников данных для внешнего API</returns>
internal static ExternalDataSourceTypeResponse ToExternalDataSourceTypeResponse(this DataSourceTypeViewModel type)
{
    // Arguments are positional. Title and CategoryName are both strings, so swapping them here
    // would compile and silently exchange the title and category.
    return new(type.Id, type.Title, type.CategoryName, type.AllowsDirect);
}
}
