using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;
using System.Linq.Expressions;

namespace ZaldeTec.Infrastructure.Mappers;

public static class ConditionalDisplayMapper
{
    /// <summary>
    /// Маппинг репозиторийной модели отображения условии по умолчанию в сущность
    /// </summary>
    /// <param name="source">Репозиторийная модель отображения условии по умолчанию</param>
    /// <returns>Сущность отображения условии по умолчанию</returns>
    public static DashboardItemConditionalDisplay MapToDashboardItemConditionalDisplay(this DashboardItemConditionalDisplayRepositoryModel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // SourceFieldFlatDataKey is read-only here and is not written back. The SourceField
        // navigation is left unset, so the link is carried by SourceFieldId alone.
        var dashboardItemConditionalDisplay = new DashboardItemConditionalDisplay
        {
            Id = source.Id,
            DashboardItemId = source.DashboardItemId,
            SourceFieldId = source.SourceFieldId
        };

        return dashboardItemConditionalDisplay;
    }

    /// <summary>
    /// Проекция сущности отображения условии по умолчанию в репозиторийную модель
    /// </summary>
    public static Expression<Func<DashboardItemConditionalDisplay, DashboardItemConditionalDisplayRepositoryModel>> ProjectToDashboardItemConditionalDisplayRepositoryModel()
    {
        // This is an expression tree for query translation, so the null-conditional operator
        // cannot be used here. The explicit null check gives the same result as the in-memory
        // mapper below, and both must list the same fields.
        return entity => new DashboardItemConditionalDisplayRepositoryModel
        {
            Id = entity.Id,
            DashboardItemId = entity.DashboardItemId,
            SourceFieldId = entity.SourceFieldId,
            SourceFieldFlatDataKey = entity.SourceField != null ? entity.SourceField.FlatDataKey : null
        };
    }

    /// <summary>
    /// Маппинг сущности отображения условии по умолчанию в репозиторийную модель
    /// </summary>
    /// <param name="source">Сущность отображения условии по умолчанию</param>
    /// <returns>Репозиторийная модель отображения условии по умолчанию</returns>
    public static DashboardItemConditionalDisplayRepositoryModel MapToDashboardItemConditionalDisplayRepositoryModel(this DashboardItemConditionalDisplay source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // If SourceField is not populated on the entity, the flat data key maps to null.
        var dashboardItemConditionalDisplay = new DashboardItemConditionalDisplayRepositoryModel
        {
            Id = source.Id,
            DashboardItemId = source.DashboardItemId,
            SourceFieldId = source.SourceFieldId,
            SourceFieldFlatDataKey = source.SourceField?.FlatDataKey
        };

        return dashboardItemConditionalDisplay;
    }

    /// <summary>
    /// Маппинг коллекции сущностей отображения условии по умолчанию в коллекцию репозиторийных моделей
    /// </summary>
    /// <param name="sources">Коллекция сущностей отображения условии по умолчанию</param>
    /// <returns>Коллекция репозиторийных моделей отображения условии по умолчанию</returns>
    public static IReadOnlyList<DashboardItemConditionalDisplayRepositoryModel> MapToDashboardItemConditionalDisplayRepositoryModels(this IReadOnlyList<DashboardItemConditionalDisplay> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        // An empty list maps to an empty list. A null element throws from the per-item mapper.
        var result = sources.Select(x => x.MapToDashboardItemConditionalDisplayRepositoryModel()).ToList();
        return result;
    }
}
