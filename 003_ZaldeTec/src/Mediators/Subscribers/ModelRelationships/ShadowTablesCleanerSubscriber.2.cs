/*
 * Cleans up shadow tables tied to model relationships in two phases. On a Started stage, the
 * matching shadow table records are queried and queued in memory. The queue is keyed either by
 * resource or by the pair of application and data set. On Completed, the queued records are
 * removed from the database context and saved, then each physical table is dropped through the
 * storable and logged. The queues live in instance dictionaries between the two stages, so one
 * subscriber instance must see both stages for a key. A Completed with nothing queued for its key
 * does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Storables;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ModelRelationships;
using System.Linq;

namespace ZaldeTec.Mediators.Subscribers.ModelRelationships;

/// <summary>
/// The context serves both the lookups and the record removal, while the storable drops the
/// physical tables the records describe.
/// </summary>
public sealed class ShadowTablesCleanerSubscriber(ZaldeTecDatabaseContext dbContext, IStorable storable, ILogger logger) :
    ISubscriber,
    ISpecificHandler<ResourceRemovingMessage>,
    ISpecificHandler<BulkResourcesRemovingMessage>,
    ISpecificHandler<DataSetsUpdatingInModelMessage>,
    ISpecificHandler<DataSetReplacingInModelMessage>,
    ISpecificHandler<DataSetLoadingMessage>
{
    private readonly ZaldeTecDatabaseContext _db = dbContext;
    private readonly IStorable _storable = storable;
    private readonly ILogger _logger = logger;

    /// <summary>
    /// Queue filled when data sets are removed from or replaced in an application model; the key
    /// pairs the application id with the data set id.
    /// </summary>
    private readonly Dictionary<(int ApplicationId, int DataSetId), List<ShadowTableInfo>> _modelsShadowTableToDelete = [];
    /// <summary>
    /// Queue filled when resources are removed or a data set is loaded; data set removal and data
    /// set loading share the key (DataSet, id).
    /// </summary>
    private readonly Dictionary<(ResourceType ResourceType, int ResourceId), List<ShadowTableInfo>> _resourcesShadowTableToDelete = [];

    /// <summary>
    /// Routes each known message type to its overload; any other message returns an already
    /// completed task.
    /// </summary>
    public Task HandleAsync(IMessage message, CancellationToken cToken = default) =>
        message switch
        {
            ResourceRemovingMessage msg => HandleSpecificMessageAsync(msg, cToken),
            BulkResourcesRemovingMessage msg => HandleSpecificMessageAsync(msg, cToken),
            DataSetsUpdatingInModelMessage msg => HandleSpecificMessageAsync(msg, cToken),
            DataSetReplacingInModelMessage msg => HandleSpecificMessageAsync(msg, cToken),
            DataSetLoadingMessage msg => HandleSpecificMessageAsync(msg, cToken),
            _ => Task.CompletedTask
        };

    /// <summary>
    /// Selects shadow tables of relationships in the given application whose left or right field
    /// belongs to the data set.
    /// </summary>
    private async Task<IEnumerable<ShadowTableInfo>> FindShadowTablesFromAppModelForDataSetAsync(
        int applicationId,
        int dataSetId,
        CancellationToken cToken = default) =>
            await _db.ModelRelationshipsShadow
                     .Include(x => x.ShadowTable)
                     .Where(x => x.ApplicationId == applicationId && (x.LeftField.EtlTableId == dataSetId || x.RightField.EtlTableId == dataSetId))
                     .Select(x => x.ShadowTable)
                     .ToListAsync(cToken);

    private async Task<IEnumerable<ShadowTableInfo>> FindShadowTablesForResourceAsync(
        ResourceType resourceType,
        int resourceId,
        CancellationToken cToken = default)
    {
        // Each resource type reaches shadow tables through the relationship, for example Directory
        // through the relationship's application's DirectoryId; unlisted types give null.
        IQueryable<ShadowTableInfo>? shadowTablesByRelationships = resourceType switch
        {
            ResourceType.Directory => _db.ShadowTablesInfo.Where(x => x.ModelRelationship.Application.DirectoryId == resourceId),
            ResourceType.Application => _db.ShadowTablesInfo.Where(x => x.ModelRelationship.ApplicationId == resourceId),
            ResourceType.DataSource => _db.ShadowTablesInfo.Where(x => x.ModelRelationship.LeftField.DataSet.DataSourceId == resourceId || x.ModelRelationship.RightField.DataSet.DataSourceId == resourceId),
            ResourceType.DataSet => _db.ShadowTablesInfo.Where(x => x.ModelRelationship.LeftField.EtlTableId == resourceId || x.ModelRelationship.RightField.EtlTableId == resourceId),
            _ => null
        };

        // A null query yields an empty sequence, which AddShadowTablesToDelete ignores, so no key
        // is queued.
        return shadowTablesByRelationships is null ? Enumerable.Empty<ShadowTableInfo>() : await shadowTablesByRelationships.ToListAsync(cToken);
    }


    #region На удаление

    public async Task HandleSpecificMessageAsync(ResourceRemovingMessage message, CancellationToken cToken = default)
    {
        // Stages other than Started and Completed are ignored.
        if (message.DeletingStage == Enums.EventStage.Started)
        {
            var shadowTablesToDelete = await FindShadowTablesForResourceAsync(message.ResourceType, message.ResourceId, cToken);
            AddShadowTablesToDelete(message.ResourceType, message.ResourceId, shadowTablesToDelete);
        }
        else if (message.DeletingStage == Enums.EventStage.Completed)
        {
            await DeleteShadowTablesAsync(message.ResourceType, message.ResourceId, $"deleted {message.ResourceType} with id {message.ResourceId}", cToken);
        }
    }

    /// <summary>
    /// Empty input creates no key; repeated Started messages for one key append, so the list may
    /// hold the same record twice.
    /// </summary>
    private void AddShadowTablesToDelete(ResourceType resourceType, int resourceId, IEnumerable<ShadowTableInfo> newShadowTablesToDelete)
    {
        if (newShadowTablesToDelete.Any())
        {
            var key = (resourceType, resourceId);

            if (_resourcesShadowTableToDelete.TryGetValue(key, out var shadowTablesToDelete))
            {
                shadowTablesToDelete.AddRange(newShadowTablesToDelete);
            }
            else
            {
                _resourcesShadowTableToDelete.Add(key, [.. newShadowTablesToDelete]);
            }
        }
    }

    private async Task DeleteShadowTablesAsync(ResourceType resourceType, int resourceId, string reasonForDeletion, CancellationToken cToken = default)
    {
        var key = (resourceType, resourceId);

        if (_resourcesShadowTableToDelete.TryGetValue(key, out var shadowTablesToDelete))
        {
            // If two Started messages each queued record Id 5, the list [5, 5] becomes [5], so
            // each record is removed and each table dropped once.
            shadowTablesToDelete = shadowTablesToDelete.DistinctBy(x => x.Id).ToList();

            // Records are deleted and saved before any table is dropped; if saving throws, nothing
            // is dropped and the key stays queued.
            _db.ShadowTablesInfo.RemoveRange(shadowTablesToDelete);
            await _db.SaveChangesAsync(cToken);

            foreach (var shadowTable in shadowTablesToDelete)
            {
                // Tables are dropped one at a time in queue order, each drop awaited before the
                // next is logged.
                await _storable.DeleteShadowTableAsync(shadowTable, cToken: cToken);
                _logger.LogTrace("Deleted shadow table {table} from {database} data base, because {reason}.", 
                                 shadowTable.TableName, 
                                 shadowTable.DatabaseName,
                                 reasonForDeletion);
            }

            shadowTablesToDelete.Clear();
            // Removing the key lets a later Started for the same resource begin a fresh list.
            _resourcesShadowTableToDelete.Remove(key);
        }
    }

    public async Task HandleSpecificMessageAsync(BulkResourcesRemovingMessage message, CancellationToken cToken = default)
    {
        if (message.DeletingStage == Enums.EventStage.Started)
        {
            // Each id is queried once, so ids [3, 3, 7] give lookups for 3 and 7 only.
            var ids = message.ResourceIds.Distinct();

            foreach (var id in ids)
            {
                var shadowTablesToDelete = await FindShadowTablesForResourceAsync(message.ResourceType, id, cToken);
                AddShadowTablesToDelete(message.ResourceType, id, shadowTablesToDelete);
            }
        }
        else if (message.DeletingStage == Enums.EventStage.Completed)
        {
            // Ids that had nothing queued at Started are skipped inside DeleteShadowTablesAsync.
            var ids = message.ResourceIds.Distinct();

            foreach (var id in ids)
                await DeleteShadowTablesAsync(message.ResourceType, id, $"deleted {message.ResourceType} with id {id}", cToken);
        }
    }

    #endregion

    #region На замену или удаление источника

    public async Task HandleSpecificMessageAsync(DataSetsUpdatingInModelMessage message, CancellationToken cToken = default)
    {
        // Only the Removed change type with at least one data set id is handled, at either stage;
        // other change types do nothing.
        if (message.ChangeType == Enums.EventChangeType.Removed && message.DataSetIds.Any())
        {
            var appId = message.ApplicationId;

            if (message.UpdatingStage == Enums.EventStage.Started)
            {
                var ids = message.DataSetIds.Distinct();

                foreach (var dsId in ids)
                {
                    // The lookup is limited to this application's relationships, so other
                    // applications using the data set keep their shadow tables.
                    var shadowTablesToDelete = await FindShadowTablesFromAppModelForDataSetAsync(appId, dsId, cToken);
                    AddShadowTablesToDelete(appId, dsId, shadowTablesToDelete);
                }
            }
            else if (message.UpdatingStage == Enums.EventStage.Completed)
            {
                var ids = message.DataSetIds.Distinct();
                
                foreach (var id in ids)
                    await DeleteShadowTablesAsync(appId, id, cToken);
            }
        }
    }
    
    /// <summary>
    /// Chosen over the resource overload by its int first parameter; empty input creates no key,
    /// and repeats append.
    /// </summary>
    private void AddShadowTablesToDelete(int applicationId, int dataSetId, IEnumerable<ShadowTableInfo> newShadowTablesToDelete)
    {
        if (newShadowTablesToDelete.Any())
        {
            var key = (applicationId, dataSetId);

            if (_modelsShadowTableToDelete.TryGetValue(key, out var shadowTablesToDelete))
            {
                shadowTablesToDelete.AddRange(newShadowTablesToDelete);
            }
            else
            {
                _modelsShadowTableToDelete.Add(key, [..newShadowTablesToDelete]);
            }
        }
    }

    private async Task DeleteShadowTablesAsync(int applicationId, int dataSetId, CancellationToken cToken = default)
    {
        var key = (applicationId, dataSetId);

        if (_modelsShadowTableToDelete.TryGetValue(key, out var shadowTablesToDelete))
        {
            // Deduplicates by Id, just as the resource path does, before removal.
            shadowTablesToDelete = shadowTablesToDelete.DistinctBy(x => x.Id).ToList();

            // As with resources, records are saved as deleted before the physical tables are
            // dropped.
            _db.ShadowTablesInfo.RemoveRange(shadowTablesToDelete);
            await _db.SaveChangesAsync(cToken);

            foreach (var shadowTable in shadowTablesToDelete)
            {
                await _storable.DeleteShadowTableAsync(shadowTable, cToken: cToken);
                _logger.LogTrace("Deleted shadow table {table} from {database} database after deleting or replacing data set (id: {dataSetId}) in application (id: {applicationId}) model.", 
                                 shadowTable.TableName,
                                 shadowTable.DatabaseName,
                                 dataSetId, 
                                 applicationId);
            }

            shadowTablesToDelete.Clear();
            // Removing the key lets a later Started for the same pair begin a fresh list.
            _modelsShadowTableToDelete.Remove(key);
        }
    }

    #endregion

    #region На замену или удаление 

    /// <summary>
    /// Only the data set being replaced, FromDataSetId, has its shadow tables collected and
    /// removed.
    /// </summary>
    public async Task HandleSpecificMessageAsync(DataSetReplacingInModelMessage message, CancellationToken cToken = default)
    {
        var appId = message.ApplicationId;
        var dsId = message.FromDataSetId;

        if (message.ReplacingStage == Enums.EventStage.Started)
        {
            var shadowTablesToDelete = await FindShadowTablesFromAppModelForDataSetAsync(appId, dsId, cToken);
            AddShadowTablesToDelete(appId, dsId, shadowTablesToDelete);
        }
        else if (message.ReplacingStage == Enums.EventStage.Completed)
        {
            await DeleteShadowTablesAsync(appId, dsId, cToken);
        }
    }

    #endregion

    #region На загрузку данных набора данных

    /// <summary>
    /// Loading uses its own stage enum but queues under the same (DataSet, id) key as data set
    /// removal.
    /// </summary>
    public async Task HandleSpecificMessageAsync(DataSetLoadingMessage message, CancellationToken cToken = default)
    {
        var dataSetId = message.DataSetId;

        if (message.LoadingStage == Enums.DataSetLoadingEventStage.Started)
        {
            // Collects shadow tables of every relationship touching the data set, across all
            // applications.
            var shadowTablesToDelete = await FindShadowTablesForResourceAsync(ResourceType.DataSet, dataSetId, cToken);
            AddShadowTablesToDelete(ResourceType.DataSet, dataSetId, shadowTablesToDelete);
        }
        else if (message.LoadingStage == Enums.DataSetLoadingEventStage.Completed)
        {
            // Drops the tables queued at Started once loading completes; the reason text is used
            // only in the trace log.
            await DeleteShadowTablesAsync(ResourceType.DataSet, dataSetId, $"loaded data set with id {dataSetId}", cToken);
        }
    }

    #endregion
}
