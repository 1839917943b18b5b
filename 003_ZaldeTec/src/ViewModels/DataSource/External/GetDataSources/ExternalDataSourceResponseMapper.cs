using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.ViewModels.DataSource.External.GetDataSources;

/// <summary>
/// Маппер для ответа со списком источников данных для внешнего API
/// </summary>
internal static class ExternalDataSourceResponseMapper
{
/// <summary>
/// Маппирование из <see cref="DataSourceViewModel"/> в <see cref="ExternalDataSourceResponse"/>
/// </summary>
/// <param name="source"><see cref="DataSourceViewModel"/> модель списка источников данных</param>
/// <returns>Ответ со списком источников данных для внешнего API</returns>
internal static ExternalDataSourceResponse ToExternalDataSourceResponse(this DataSourceViewModel source)
{
    // A null DataSourceTypeId stays null and skips the enum conversion. AccessModifiers needs no
    // null check here, because the extension below accepts a null receiver and returns null
    // itself. The remaining fields are copied one to one.
    return new()
    {
        Id = source.Id,
        Name = source.Name,
        Description = source.Description,
        Type = source.Type,
        OwnerName = source.OwnerName,
        CreateDate = source.CreateDate,
        Category = source.Category,
        DataSourceTypeId = source.DataSourceTypeId?.ToEnum<ExternalDataSourceType>(),
        AccessModifiers = source.AccessModifiers.ToExternalResourceModifierResponse(),
        HasDirectDataSets = source.HasDirectDataSets,
        HasLoadableDataSets = source.HasLoadableDataSets
    };
}

/// <summary>
/// Маппирование из <see cref="ResourceModifierViewModel"/> в <see cref="ExternalDataSourceResourceModifierResponse"/>
/// </summary>
/// <param name="modifier"><see cref="ResourceModifierViewModel"/> модель доступа источника данных</param>
/// <returns>Модель доступа источника данных для внешнего API</returns>
private static ExternalDataSourceResourceModifierResponse? ToExternalResourceModifierResponse(this ResourceModifierViewModel? modifier)
{
    // A missing access model gives null, not an object whose fields are all null.
    return modifier is null ? null : new()
    {
        Self = modifier.Self,
        Children = modifier.Children,
        Parent = modifier.Parent
    };
}
}
