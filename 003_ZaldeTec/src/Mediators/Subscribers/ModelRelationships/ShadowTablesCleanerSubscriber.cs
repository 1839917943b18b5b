/*
 * Cleans up shadow tables when the resources, model relationships or data sets they depend on go
 * away, in two phases driven by message stages. On a Started stage the matching ShadowTableInfo
 * rows are queried and buffered in one of two instance dictionaries. On the matching Completed
 * stage the buffered rows for that key are removed from the database, the physical tables are
 * dropped through IStorable, and the key is forgotten. Both stages must therefore reach the same
 * instance, with Started first; a Completed stage without a prior Started stage finds no entry and
 * does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;

namespace ZaldeTec.Mediators.Subscribers.ModelRelationships;

public sealed class ShadowTablesCleanerSubscriber(
    ZaldeTecDatabaseContext dbContext, IStorable storable,
    ILogger logger) :
    ISubscriber,
    ISpecificHandler<ResourceRemovingMessage>,
    ISpecificHandler<BulkResourcesRemovingMessage>,
    ISpecificHandler<DataSetsUpdatingInModelMessage>,
    ISpecificHandler<DataSetReplacingInModelMessage>,
    ISpecificHandler<DataSetLoadingMessage> {

    #region Fields
    /// <summary>
    /// Tables pending deletion because a data set left an application's model, keyed by application
    /// id and data set id; filled at Started and emptied at Completed.
    /// </summary>
    private readonly Dictionary<(int AppId, int DataSetId), List<ShadowTableInfo>>
        _modelsShadowTableToDelete = new();

    /// <summary>
    /// Tables pending deletion because a resource is being removed or a data set is being loaded,
    /// keyed by resource type and id.
    /// </summary>
    private readonly
        Dictionary<(ResourceType ResType, int ResId), List<ShadowTableInfo>>
        _resourcesShadowTableToDelete = new();

    private readonly ZaldeTecDatabaseContext _db = dbContext;
    private readonly IStorable _storable = storable;
    private readonly ILogger _logger = logger;
    #endregion

    #region Public methods
    /// <summary>
    /// Dispatches on the runtime message type to the matching overload; any other message completes
    /// immediately without work.
    /// </summary>
    public Task HandleAsync(IMessage message,
        CancellationToken cToken = default) {

        switch (message) {
            case ResourceRemovingMessage resourceRemovingMessage:
                return HandleSpecificMessageAsync(
                    resourceRemovingMessage, cToken);
            case BulkResourcesRemovingMessage bulkResourcesRemovingMessage:
                return HandleSpecificMessageAsync(
                    bulkResourcesRemovingMessage, cToken);
            case DataSetsUpdatingInModelMessage dataSetsUpdatingInModelMessage:
                return HandleSpecificMessageAsync(
                    dataSetsUpdatingInModelMessage, cToken);
            case DataSetReplacingInModelMessage dataSetReplacingInModelMessage:
                return HandleSpecificMessageAsync(
                    dataSetReplacingInModelMessage, cToken);
            case DataSetLoadingMessage dataSetLoadingMessage:
                return HandleSpecificMessageAsync(
                    dataSetLoadingMessage, cToken);
        }

        return Task.CompletedTask;
    }
    #endregion

    /// <summary>
    /// Finds all shadow tables associated with models relationships that
    /// contain a reference to a specific data set.
    /// </summary>
    /// <param name="applicationId">Id of application.</param>
    /// <param name="dataSetId">Id of data set.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>List of <see cref="ShadowTableInfo"/>.</returns>
    private async Task<IEnumerable<ShadowTableInfo>>
        FindShadowTablesFromAppModelForDataSetAsync(
        int applicationId, int dataSetId,
        CancellationToken cToken = default) {

        // Matches relationships in the given application where either the left or the right field
        // belongs to the data set, and returns their shadow tables.
        return await _db.ModelRelationshipsShadow
            .Include(x => x.ShadowTable)
            .Where(x =>
                x.ApplicationId == applicationId
                &&
                (x.LeftField.EtlTableId == dataSetId ||
                 x.RightField.EtlTableId == dataSetId)
            ).Select(x => x.ShadowTable)
            .ToListAsync(cToken);
    }
    /// <summary>
    /// Finds all shadow tables associated with models relationships that use
    /// a specific resource.
    /// </summary>
    /// <param name="resourceType">Type of resource.</param>
    /// <param name="resourceId">Id of resource.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>List of <see cref="ShadowTableInfo"/>.</returns>
    private async Task<IEnumerable<ShadowTableInfo>>
        FindShadowTablesForResourceAsync(ResourceType resourceType,
        int resourceId,
        CancellationToken cToken = default) {

        // Each resource type narrows the relationships differently: Application compares the id
        // with the application's DirectoryId, Model with ApplicationId, DataSource with either
        // field's data set source, DataSet with either field's EtlTableId.
        IQueryable<ShadowTableInfo>? query = resourceType switch {
            ResourceType.Application => _db.ShadowTablesInfo
                .Where(x =>
                    x.ModelRelationship.Application.DirectoryId == resourceId),
            ResourceType.Model => _db.ShadowTablesInfo
                .Where(x =>
                    x.ModelRelationship.ApplicationId == resourceId),
            ResourceType.DataSource => _db.ShadowTablesInfo
                .Where(x =>
                    x.ModelRelationship.LeftField.DataSet.DataSourceId ==
                    resourceId
                    ||
                    x.ModelRelationship.RightField.DataSet.DataSourceId ==
                    resourceId),
            ResourceType.DataSet => _db.ShadowTablesInfo
                .Where(x =>
                    x.ModelRelationship.LeftField.EtlTableId == resourceId
                    ||
                    x.ModelRelationship.RightField.EtlTableId == resourceId),
            _ => default
        };

        // Types outside the switch give a null query and an empty result, so nothing is buffered
        // for them.
        return query is not null
            ? await query.ToListAsync(cToken)
            : [];
    }

    public async Task HandleSpecificMessageAsync(
        ResourceRemovingMessage message,
        CancellationToken cToken = default) {

        // Only Started and Completed act. Lookup happens at Started, while the relationships the
        // query navigates through still exist; deletion waits for Completed.
        if (message.DeletingStage == Messages.Enums.EventStage.Started) {
            var shadowTables = await FindShadowTablesForResourceAsync(
                message.ResourceType, message.ResourceId, cToken);

            AddShadowTablesToDelete(
                message.ResourceType, message.ResourceId, shadowTables);
        } else if (message.DeletingStage ==
            Messages.Enums.EventStage.Completed) {

            await DeleteShadowTablesAsync(message.ResourceType,
                message.ResourceId,
                $"deleted {message.ResourceType} with id " +
                $"{message.ResourceId}",
                cToken);
        }
    }

    #region DeleteShadowTablesForResource
    /// <summary>
    /// Buffers tables under (type, id) and does not create an entry for an empty result. Repeated
    /// Started messages for one key append, so the list may hold duplicates.
    /// </summary>
    private void AddShadowTablesToDelete(ResourceType resourceType,
        int resourceId,
        IEnumerable<ShadowTableInfo> newShadowTablesToDelete) {

        if (newShadowTablesToDelete.Any()) {
            var key = (resourceType, resourceId);

            if (_resourcesShadowTableToDelete.TryGetValue(
                key, out var shadowTablesToDelete)) {

                shadowTablesToDelete.AddRange(newShadowTablesToDelete);
            } else {
                _resourcesShadowTableToDelete.Add(
                    key, [.. newShadowTablesToDelete]);
            }
        }
    }
    /// <summary>
    /// Removes buffered tables for (type, id) and drops them physically; the reason text only feeds
    /// the trace log.
    /// </summary>
    private async Task DeleteShadowTablesAsync(
        ResourceType resourceType,
        int resourceId,
        string reasonForDeletion,
        CancellationToken cToken = default) {

        var key = (resourceType, resourceId);

        if (_resourcesShadowTableToDelete.TryGetValue(key,
            out var shadowTablesToDelete)) {

            // Deduplicates by Id, since several Started messages may have buffered the same table;
            // for example tables with ids 5, 5 and 7 give 5 and 7, so neither RemoveRange nor the
            // drop sees a table twice.
            shadowTablesToDelete = [.. shadowTablesToDelete.DistinctBy(
                x => x.Id)];

            // Metadata rows are removed and saved before any physical drop. If a drop throws, the
            // remaining tables are not dropped and the key stays in the dictionary.
            _db.ShadowTablesInfo.RemoveRange(shadowTablesToDelete);

            await _db.SaveChangesAsync(cToken);

            foreach (var shadowTable in shadowTablesToDelete) {
                await _storable.DeleteShadowTableAsync(
                    shadowTable, cToken: cToken);

                _logger.LogTrace(
                    "Deleted shadow table {table} from {database} data base, " +
                    "because {reason}.", shadowTable.TableName,
                    shadowTable.DatabaseName, reasonForDeletion);
            }

            shadowTablesToDelete.Clear();

            // Dropping the key means a repeated Completed message finds nothing and is a no-op.
            _resourcesShadowTableToDelete.Remove(key);
        }
    }
    #endregion

    public async Task HandleSpecificMessageAsync(
        BulkResourcesRemovingMessage message,
        CancellationToken cToken = default) {

        if (message.DeletingStage == Messages.Enums.EventStage.Started) {
            // Distinct ids keep one resource from being queried and buffered twice in one message.
            foreach (var resId in message.ResourceIds.Distinct()) {
                var shadowTables = await FindShadowTablesForResourceAsync(
                    message.ResourceType, resId, cToken);

                AddShadowTablesToDelete(
                    message.ResourceType, resId, shadowTables);
            }
        } else if (message.DeletingStage ==
            Messages.Enums.EventStage.Completed) {

            // Each id is deleted independently; ids with no buffered entry are skipped inside
            // DeleteShadowTablesAsync.
            foreach (var resId in message.ResourceIds.Distinct()) {
                await DeleteShadowTablesAsync(message.ResourceType,
                    resId,
                    $"deleted {message.ResourceType} with id {resId}", cToken);
            }
        }
    }

    public async Task HandleSpecificMessageAsync(
        DataSetsUpdatingInModelMessage message,
        CancellationToken cToken = default) {

        // Only removal of at least one data set from the model matters; other change types and
        // empty id lists do nothing.
        if (message.ChangeType == Messages.Enums.EventChangeType.Removed
            && message.DataSetIds.Any()) {

            int appId = message.ApplicationId;

            if (message.UpdatingStage ==
                Messages.Enums.EventStage.Started) {

                foreach (var dsId in message.DataSetIds.Distinct()) {
                    var shadowTables =
                        await FindShadowTablesFromAppModelForDataSetAsync(
                            appId, dsId, cToken);

                    // Uses the (application, data set) overload, so these entries live in the
                    // model dictionary and never mix with resource-removal entries.
                    AddShadowTablesToDelete(appId, dsId, shadowTables);
                }
            } else if (message.UpdatingStage ==
                Messages.Enums.EventStage.Completed) {

                foreach (var dsId in message.DataSetIds.Distinct()) {
                    // The model overload logs a fixed message naming the data set and application
                    // instead of taking a reason.
                    await DeleteShadowTablesAsync(appId, dsId, cToken);
                }
            }
        }
    }

    #region DeleteShadowTablesFromModel
    /// <summary>
    /// Same buffering rule as the resource overload, keyed by application id and data set id.
    /// </summary>
    private void AddShadowTablesToDelete(int applicationId, int dataSetId,
        IEnumerable<ShadowTableInfo> newShadowTablesToDelete) {

        if (newShadowTablesToDelete.Any()) {
            var key = (applicationId, dataSetId);

            if (_modelsShadowTableToDelete.TryGetValue(key,
                out var shadowTablesToDelete)) {

                shadowTablesToDelete.AddRange(newShadowTablesToDelete);
            } else {
                _modelsShadowTableToDelete.Add(
                    key, [.. newShadowTablesToDelete]);
            }
        }
    }
    /// <summary>
    /// Same order as the resource overload: deduplicate by Id, remove and save metadata, drop each
    /// physical table, then forget the key.
    /// </summary>
    private async Task DeleteShadowTablesAsync(int applicationId, int dataSetId,
        CancellationToken cToken = default) {

        var key = (applicationId, dataSetId);

        if (_modelsShadowTableToDelete.TryGetValue(key,
            out var shadowTablesToDelete)) {

            shadowTablesToDelete = [.. shadowTablesToDelete.DistinctBy(
                x => x.Id)];

            _db.ShadowTablesInfo.RemoveRange(shadowTablesToDelete);

            await _db.SaveChangesAsync(cToken);

            foreach (var shadowTable in shadowTablesToDelete) {
                await _storable.DeleteShadowTableAsync(
                    shadowTable, cToken: cToken);

                _logger.LogTrace(
                    "Deleted shadow table {table} from {database} database " +
                    "after deleting or replacing data set (id: {dataSetId}) " +
                    "in application (id: {applicationId}) model.",
                    shadowTable.TableName, shadowTable.DatabaseName, dataSetId,
                    applicationId);
            }

            shadowTablesToDelete.Clear();

            _modelsShadowTableToDelete.Remove(key);
        }
    }
    #endregion

    public async Task HandleSpecificMessageAsync(
        DataSetReplacingInModelMessage message,
        CancellationToken cToken = default) {

        int appId = message.ApplicationId;
        // Only tables tied to the data set being replaced are collected; relationships on the
        // replacement data set are left alone.
        int dsId = message.FromDataSetId;

        if (message.ReplacingStage ==
            Messages.Enums.EventStage.Started) {

            var shadowTables =
                await FindShadowTablesFromAppModelForDataSetAsync(
                    appId, dsId, cToken);

            AddShadowTablesToDelete(appId, dsId, shadowTables);
        } else if (message.ReplacingStage ==
            Messages.Enums.EventStage.Completed) {

            await DeleteShadowTablesAsync(appId, dsId, cToken);
        }
    }

    public async Task HandleSpecificMessageAsync(
        DataSetLoadingMessage message,
        CancellationToken cToken = default) {

        // Loading reuses the (DataSet, id) key of the resource dictionary. If a removal of the
        // same data set is also in flight, both Started messages merge into one list and whichever
        // Completed arrives first deletes it all.
        int dataSetId = message.DataSetId;

        if (message.LoadingStage ==
            Messages.Enums.DataSetLoadingEventStage.Started) {

            var shadowTables = await FindShadowTablesForResourceAsync(
                ResourceType.DataSet, dataSetId, cToken);

            AddShadowTablesToDelete(ResourceType.DataSet, dataSetId,
                shadowTables);
        } else if (message.LoadingStage ==
            Messages.Enums.DataSetLoadingEventStage.Completed) {

            // Loading a data set discards every shadow table built from it, across all
            // applications, not only those of one model.
            await DeleteShadowTablesAsync(ResourceType.DataSet, dataSetId,
                $"loaded data set with id {dataSetId}",
                cToken);
        }
    }
}
