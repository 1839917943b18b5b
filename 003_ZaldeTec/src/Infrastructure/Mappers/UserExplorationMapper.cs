/*
 * Moves user explorations between the entity and the repository model in both directions, and
 * updates an existing entity from a model.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Infrastructure.Mappers;

public static class UserExplorationMapper
{
    public static UserExplorationsRepositoryModel MapToRepositoryModel(this UserExploration source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The DashboardItem navigation is passed to the repository model, but neither reverse
        // mapping copies it back; they write only DashboardItemId.
        return new UserExplorationsRepositoryModel
        {
            Id = source.Id,
            DashboardItemId = source.DashboardItemId,
            DashboardItem = source.DashboardItem,
            OwnerId = source.OwnerId,
            ExplorationConfigs = source.ExplorationConfigs
        };
    }

    public static UserExploration MapToUserExploration(this UserExplorationsRepositoryModel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new UserExploration
        {
            Id = source.Id,
            DashboardItemId = source.DashboardItemId,
            OwnerId = source.OwnerId,
            ExplorationConfigs = source.ExplorationConfigs,
            // The obsolete column is still NOT NULL in the schema; a new row holds it empty.
            ExplorationTyped = new()
        };
    }

    /// <summary>
    /// Id and ExplorationTyped are left untouched, so the destination keeps its own key and stored
    /// legacy value.
    /// </summary>
    public static UserExploration Map(this UserExplorationsRepositoryModel source, UserExploration destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        destination.DashboardItemId = source.DashboardItemId;
        destination.OwnerId = source.OwnerId;
        destination.ExplorationConfigs = source.ExplorationConfigs;

        return destination;
    }
}
