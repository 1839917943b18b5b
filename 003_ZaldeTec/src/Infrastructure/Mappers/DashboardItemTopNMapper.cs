/*
 * Converts between the DashboardItemTopN entity and TopNRepositoryModel, copying the same six
 * fields in both directions. A new entity is created by running Map on an empty instance, so the
 * create and update paths set identical fields. Map writes onto the entity it is given and returns
 * that same instance.
 */
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Infrastructure.Mappers;

public static class DashboardItemTopNMapper
{
    /// <summary>
    /// Маппинг сущности DashboardItemTopN в RepositoryModel
    /// </summary>
    public static TopNRepositoryModel MapToTopNRepositoryModel(this DashboardItemTopN source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var result = new TopNRepositoryModel
        {
            Id = source.Id,
            DashboardItemFieldId = source.DashboardItemFieldId,
            Count = source.Count,
            MergeOther = source.MergeOther,
            OtherAlias = source.OtherAlias,
            SortType = source.SortType
        };

        return result;
    }

    /// <summary>
    /// Маппинг модели репозитория в сущность DashboardItemTopN
    /// </summary>
    public static DashboardItemTopN MapToDashboardItemTopN(this TopNRepositoryModel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // An empty entity is filled by Map, so any field added to Map is picked up here as well.
        var result = source.Map(new DashboardItemTopN());

        return result;
    }
    
    /// <summary>
    /// Маппинг модели репозитория в сущность DashboardItemTopN
    /// </summary>
    public static DashboardItemTopN Map(this TopNRepositoryModel source, DashboardItemTopN destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        // Id is overwritten too, so the model's Id replaces the one already on the destination;
        // the caller must pass a matching Id when updating.
        destination.Id = source.Id;
        destination.DashboardItemFieldId = source.DashboardItemFieldId;
        destination.Count = source.Count;
        destination.MergeOther = source.MergeOther;
        destination.OtherAlias = source.OtherAlias;
        destination.SortType = source.SortType;

        return destination;
    }
}
