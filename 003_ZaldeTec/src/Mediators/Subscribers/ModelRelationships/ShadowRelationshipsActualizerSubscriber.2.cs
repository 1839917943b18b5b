/*
 * Keeps model relationships between data set fields in step with whether the data sets behind them
 * are loaded in storage. A relationship with a built shadow table is held as a
 * ModelRelationshipShadow, and one without a shadow table is held as a
 * ModelRelationshipShadowPreview. Each message handler queries the affected relationships through
 * the shared database context. It then rebuilds shadow tables for shadow records, promotes
 * previews to shadow records when both sides are loaded, or demotes shadow records to previews.
 * All changes stay pending on the context until a handler calls SaveChangesAsync. A set of data
 * set ids, shared between the temp-load handler and the loading handler, lets a completed load
 * that followed a temp load skip its own pass once.
 */
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;

using ZaldeTec.Core.Interfaces.Common;

using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Mediators.Subscribers.ModelRelationships
{
    /// <summary>
    /// One instance holds state across messages in _processedDataSetsLoadedInTemp, so the temp-load
    /// and load-completed handlers must run on the same instance for that pairing to work.
    /// </summary>
    public sealed class ShadowRelationshipsActualizerSubscriber : ISubscriber,
        ISpecificHandler<DataSetReplacingInModelMessage>,
        ISpecificHandler<DataSetLoadingMessage>,
        ISpecificHandler<DataSetLoadedInTempMessage>,
        ISpecificHandler<DuplicatedApplicationMessage>,
        ISpecificHandler<ImportedApplicationMessage>
    {
        /// <summary>
        /// Entity changes made by the private helpers are only tracked here and reach the database
        /// when a handler calls SaveChangesAsync on this context.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IStorable _storable;
        private readonly ILogger _logger;

        /// <summary>
        /// Data set ids whose temp load has been handled; the next Completed loading message for
        /// each id removes it and is skipped.
        /// </summary>
        private readonly HashSet<int> _processedDataSetsLoadedInTemp = new();

        public ShadowRelationshipsActualizerSubscriber(ZaldeTecDatabaseContext dbContext, IStorable storable, ILogger logger)
        {
            _db = dbContext;
            _storable = storable;
            _logger = logger;
        }

        /// <summary>
        /// Dispatches on the runtime message type to the matching overload; a message of any other
        /// type yields a completed task and does nothing.
        /// </summary>
        public Task HandleAsync(IMessage message, CancellationToken cToken = default)
        {
            if (message is DataSetReplacingInModelMessage dataSetReplacingInModelMessage)
                return HandleSpecificMessageAsync(dataSetReplacingInModelMessage, cToken);
            if (message is DataSetLoadingMessage dataSetLoadingMessage)
                return HandleSpecificMessageAsync(dataSetLoadingMessage, cToken);
            if (message is DuplicatedApplicationMessage duplicatedApplicationMessage)
                return HandleSpecificMessageAsync(duplicatedApplicationMessage, cToken);
            if (message is ImportedApplicationMessage importedApplicationMessage)
                return HandleSpecificMessageAsync(importedApplicationMessage, cToken);

            return Task.CompletedTask;
        }

        public async Task HandleSpecificMessageAsync(DataSetReplacingInModelMessage message, CancellationToken cToken = default)
        {
            // Only the Fixed stage of a replacement acts; messages for any other stage return
            // without querying.
            if (message.ReplacingStage == EventStage.Fixed)
            {
                // The reason text is used only in the trace log written for each created shadow
                // table.
                string messageOfReason = $"data set {message.FromDataSetId} replaced by {message.ToDataSetId} in application model {message.ApplicationId}";

                // Relationships are looked up by the incoming data set, so records whose fields
                // still belong to FromDataSetId are not queried here.
                var dataSetId = message.ToDataSetId;
                // LeftField and RightField are included because shadow table creation reads both
                // fields, and ShadowTable is included because the helpers replace it on the
                // tracked entity.
                var relationshipsShadow = await _db.ModelRelationshipsShadow
                    .Include(x => x.LeftField)
                    .Include(x => x.RightField)
                    .Include(x => x.ShadowTable)
                    .Where(x => x.ApplicationId == message.ApplicationId &&
                        (x.LeftField.EtlTableId == dataSetId || x.RightField.EtlTableId == dataSetId))
                    .ToListAsync(cToken);
                // Preview records carry no shadow table, so only the two fields are included.
                var relationshipsPreview = await _db.ModelRelationshipsShadowPreview
                    .Include(x => x.LeftField)
                    .Include(x => x.RightField)
                    .Where(x => x.ApplicationId == message.ApplicationId &&
                        (x.LeftField.EtlTableId == dataSetId || x.RightField.EtlTableId == dataSetId))
                    .ToListAsync(cToken);

                // The property pattern checks for both a non-null list and at least one element,
                // so the storage check below runs only when some relationship touches the data
                // set.
                if ((relationshipsShadow is { Count: > 0 }) || (relationshipsPreview is { Count: > 0 }))
                {
                    var isDataSetLoaded = await _storable.CheckDataSetLoadedAsync(dataSetId, cToken: cToken);
                    // When the new data set is loaded, shadow tables are rebuilt and eligible
                    // previews are promoted; otherwise every shadow relationship on it is demoted
                    // to a preview.
                    if (isDataSetLoaded)
                    {
                        await RecreateShadowTablesAsync(relationshipsShadow, messageOfReason, cToken);
                        // A preview is promoted only if its other side is loaded as well; for
                        // example, a preview linking sets 5 and 8, with set 5 just placed, is
                        // promoted only when set 8 is loaded.
                        var processedRelationshipsPreview = await GetRelationshipsPreviewToConvertAsync(relationshipsPreview, dataSetId, cToken);
                        await ConvertToShadowAsync(processedRelationshipsPreview, messageOfReason, cToken);
                    }
                    else
                        ConvertToPreview(relationshipsShadow);
                }
            }
        }

        /// <summary>
        /// For each shadow relationship, asks storage for a new shadow table built from its two
        /// fields, assigns it, logs it and marks the entity modified; nothing is saved here.
        /// </summary>
        private async Task RecreateShadowTablesAsync(
            IEnumerable<ModelRelationshipShadow> relationshipsShadow,
            string reasonForRecreation,
            CancellationToken cToken = default
        )
        {
            foreach (var relationshipShadow in relationshipsShadow)
            {
                relationshipShadow.ShadowTable = await _storable.CreateModelRelationshipShadowTableInfoAsync(
                    relationshipShadow.LeftField,
                    relationshipShadow.RightField,
                    relationshipShadow.ApplicationId,
                    cToken
                );
                AddLogForCreatedShadowTable(relationshipShadow.ShadowTable, reasonForRecreation);
                // Update marks the entity and its new ShadowTable for persistence at the next
                // SaveChangesAsync on the context.
                _db.ModelRelationshipsShadow.Update(relationshipShadow);
            }
        }

        private void AddLogForCreatedShadowTable(ShadowTableInfo shadowTable, string reasonForCreated)
            => _logger.LogTrace("Created shadow table {TableName} in data base {DatabaseName}, because {ReasonForCreated}.", shadowTable.TableName, shadowTable.DatabaseName, reasonForCreated);

        /// <summary>
        /// Filters previews down to those whose opposite data set is loaded, awaiting one storage
        /// check per preview in turn; an empty input gives an empty list.
        /// </summary>
        private async Task<IEnumerable<ModelRelationshipShadowPreview>> GetRelationshipsPreviewToConvertAsync(
            IEnumerable<ModelRelationshipShadowPreview> relationshipsPreview,
            int loadedDataSetId,
            CancellationToken cToken = default
        )
        {
            var relationshipsPreviewToConvert = new List<ModelRelationshipShadowPreview>();
            foreach (var relationshipPreview in relationshipsPreview)
            {
                // Asks the relationship for the data set on the side opposite the one just loaded,
                // which is the side whose load state is still unknown.
                var otherDataSetId = relationshipPreview.GetOtherDataSetId(loadedDataSetId);
                var isDataSetLoaded = await _storable.CheckDataSetLoadedAsync(otherDataSetId, cToken: cToken);
                if (isDataSetLoaded)
                    relationshipsPreviewToConvert.Add(relationshipPreview);
            }
            return relationshipsPreviewToConvert;
        }

        /// <summary>
        /// Promotes each preview by building a new shadow record with the same Id, application and
        /// field ids plus a freshly created shadow table. It then swaps the two records in the
        /// context.
        /// </summary>
        private async Task ConvertToShadowAsync(
            IEnumerable<ModelRelationshipShadowPreview> relationshipsPreview,
            string reasonForConvert,
            CancellationToken cToken = default)
        {
            foreach (var relationshipPreview in relationshipsPreview)
            {
                // Copying the Id keeps the relationship's identity the same after it moves from
                // the preview set to the shadow set.
                var relationshipShadow = new ModelRelationshipShadow
                {
                    Id = relationshipPreview.Id,
                    ApplicationId = relationshipPreview.ApplicationId,
                    LeftFieldId = relationshipPreview.LeftFieldId,
                    RightFieldId = relationshipPreview.RightFieldId,

                    ShadowTable = await _storable.CreateModelRelationshipShadowTableInfoAsync(
                        relationshipPreview.LeftField,
                        relationshipPreview.RightField,
                        relationshipPreview.ApplicationId,
                        cToken
                    )
                };
                AddLogForCreatedShadowTable(relationshipShadow.ShadowTable, reasonForConvert);
                // The preview removal and shadow addition are both pending on the context and are
                // written together by the next SaveChangesAsync.
                _db.ModelRelationshipsShadowPreview.Remove(relationshipPreview);
                _db.ModelRelationshipsShadow.Add(relationshipShadow);
            }
        }


        /// <summary>
        /// Demotes shadow records to previews with the same Id, application and field ids; the
        /// shadow table info is not carried over, and no storage call is made.
        /// </summary>
        private void ConvertToPreview(IEnumerable<ModelRelationshipShadow> relationshipsShadow)
        {
            foreach (var relationshipShadow in relationshipsShadow)
            {
                var relationshipPreview = new ModelRelationshipShadowPreview
                {
                    Id = relationshipShadow.Id,
                    ApplicationId = relationshipShadow.ApplicationId,
                    LeftFieldId = relationshipShadow.LeftFieldId,
                    RightFieldId = relationshipShadow.RightFieldId,
                };
                _db.ModelRelationshipsShadow.Remove(relationshipShadow);
                _db.ModelRelationshipsShadowPreview.Add(relationshipPreview);
            }
        }

        /// <summary>
        /// Handles the end of a data set load by rebuilding shadow tables and promoting previews
        /// for every relationship on that data set, across all applications.
        /// </summary>
        public async Task HandleSpecificMessageAsync(DataSetLoadingMessage message, CancellationToken cToken = default)
        {
            // HashSet.Remove returns true when the temp-load handler already recorded this id, so
            // that completion is skipped and the id is cleared. A later completion for the same id
            // is processed.
            if(message.LoadingStage == DataSetLoadingEventStage.Completed &&
                !_processedDataSetsLoadedInTemp.Remove(message.DataSetId))
            {
                // Used only as the reason in trace logs for the shadow tables created below.
                string messageOfReason = $"data set with id {message.DataSetId} loaded in DWH";

                // Unlike the replacement handler, no ApplicationId filter is applied, so
                // relationships in every application that use this data set are affected.
                var relationshipsShadow = await _db.ModelRelationshipsShadow
                    .Include(x => x.LeftField)
                        .ThenInclude(x => x.DataSet)
                    .Include(x => x.RightField)
                        .ThenInclude(x => x.DataSet)
                    .Include(x => x.ShadowTable)
                    .Where(x => x.LeftField.EtlTableId == message.DataSetId || x.RightField.EtlTableId == message.DataSetId)
                    .ToListAsync(cToken);
                var relationshipsPreview = await _db.ModelRelationshipsShadowPreview
                    .Include(x => x.LeftField)
                        .ThenInclude(x => x.DataSet)
                    .Include(x => x.RightField)
                        .ThenInclude(x => x.DataSet)
                    .Where(x => x.LeftField.EtlTableId == message.DataSetId || x.RightField.EtlTableId == message.DataSetId)
                    .ToListAsync(cToken);

                if ((relationshipsShadow is { Count: > 0 }) || (relationshipsPreview is { Count: > 0 }))
                {
                    // Existing shadow records are rebuilt first, then previews whose other side is
                    // loaded are promoted, all on the same tracked context.
                    await RecreateShadowTablesAsync(relationshipsShadow, messageOfReason, cToken);
                    var processedRelationshipsPreview = await GetRelationshipsPreviewToConvertAsync(relationshipsPreview, message.DataSetId, cToken);
                    await ConvertToShadowAsync(processedRelationshipsPreview, messageOfReason, cToken);
                    // Writes every rebuild, removal and addition from the three steps above in one
                    // call, and only when at least one relationship was found.
                    await _db.SaveChangesAsync(cToken);
                }
            }
        }

        /// <summary>
        /// Builds shadow tables against the temp table that now holds the data set, passing its
        /// database and table names so the loaded side's column is read from there.
        /// </summary>
        public async Task HandleSpecificMessageAsync(DataSetLoadedInTempMessage message, CancellationToken cToken = default)
        {
            string messageOfReason = $"data set with id {message.DataSetId} loaded in temp table {message.TableName} from {message.DatabaseName}";

            var relationshipsShadow = await _db.ModelRelationshipsShadow
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .Include(x => x.ShadowTable)
                .Where(x => x.LeftField.EtlTableId == message.DataSetId || x.RightField.EtlTableId == message.DataSetId)
                .ToListAsync(cToken);
            var relationshipsPreview = await _db.ModelRelationshipsShadowPreview
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .Where(x => x.LeftField.EtlTableId == message.DataSetId || x.RightField.EtlTableId == message.DataSetId)
                .ToListAsync(cToken);

            if ((relationshipsShadow is { Count: > 0 }) || (relationshipsPreview is { Count: > 0 }))
            {
                // This overload takes the temp table location, so the shadow table for the loaded
                // side points at the temp table and not at the data set's usual location.
                await RecreateShadowTablesAsync(relationshipsShadow, message.DataSetId, message.DatabaseName, message.TableName, messageOfReason, cToken);
                var processedRelationshipsPreview = await GetRelationshipsPreviewToConvertAsync(relationshipsPreview, message.DataSetId, cToken);
                await ConvertToShadowAsync(processedRelationshipsPreview, message.DataSetId, message.DatabaseName, message.TableName, messageOfReason, cToken);
            }
            // The id is recorded even when no relationship matched, so the next Completed loading
            // message for this data set is skipped in either case.
            _processedDataSetsLoadedInTemp.Add(message.DataSetId);
        }

        /// <summary>
        /// Same flow as the field-based overload, but the columns come from
        /// GetParamsForShadowTableCreationAsync, so the side matching dataSetId is resolved inside
        /// the given database and table.
        /// </summary>
        private async Task RecreateShadowTablesAsync(
            IEnumerable<ModelRelationshipShadow> relationshipsShadow,
            int dataSetId,
            string databaseName,
            string tableName,
            string reasonForRecreation,
            CancellationToken cToken = default
        )
        {
            foreach (var relationshipShadow in relationshipsShadow)
            {
                var (leftColumn, leftDataSetId, rightColumn, rightDataSetId) =
                    await GetParamsForShadowTableCreationAsync(relationshipShadow, dataSetId, databaseName, tableName, cToken);

                relationshipShadow.ShadowTable = await _storable.CreateModelRelationshipShadowTableInfoAsync(
                    leftColumn,
                    leftDataSetId,
                    rightColumn,
                    rightDataSetId,
                    relationshipShadow.ApplicationId,
                    cToken
                );
                AddLogForCreatedShadowTable(relationshipShadow.ShadowTable, reasonForRecreation);
                _db.ModelRelationshipsShadow.Update(relationshipShadow);
            }
        }

        /// <summary>
        /// Puts the side belonging to dataSetId first as "left", whatever its original orientation.
        /// For example, with LeftField from set 3, RightField from set 7 and dataSetId 7,
        /// leftColumn comes from set 7 in the given table and rightColumn from set 3.
        /// </summary>
        private async Task<(ColumnInfoForShadowTable leftColumn, int leftDataSetId, ColumnInfoForShadowTable rightColumn, int rightDataSetId)>
            GetParamsForShadowTableCreationAsync(ModelRelationshipBase relationship, int dataSetId, string databaseName, string tableName, CancellationToken cToken = default)
        {
            // If neither field belongs to dataSetId, RightField is taken as the override side; if
            // both do, LeftField is taken.
            var overrideField = relationship.LeftField.EtlTableId == dataSetId ? relationship.LeftField : relationship.RightField;
            var otherField = relationship.LeftField.EtlTableId == dataSetId ? relationship.RightField : relationship.LeftField;

            var leftColumn = await _storable.CreateColumnInfoByDataSetFieldAsync(overrideField, databaseName: databaseName, tableName: tableName, cToken);
            var leftDataSetId = overrideField.EtlTableId;
            // Called without database and table names, unlike the call above, so the other field's
            // column is resolved by storage without the temp table override.
            var rightColumn = await _storable.CreateColumnInfoByDataSetFieldAsync(otherField, cToken: cToken);
            var rightDataSetId = otherField.EtlTableId;

            return (leftColumn, leftDataSetId, rightColumn, rightDataSetId);
        }

        /// <summary>
        /// Promotes each preview as the field-based overload does, but the new shadow table uses
        /// the column details from GetParamsForShadowTableCreationAsync, with the loaded side read
        /// from the temp table.
        /// </summary>
        private async Task ConvertToShadowAsync(
            IEnumerable<ModelRelationshipShadowPreview> relationshipsPreview,
            int dataSetId,
            string databaseName,
            string tableName,
            string reasonForConvert,
            CancellationToken cToken = default)
        {
            foreach (var relationshipPreview in relationshipsPreview)
            {
                var (leftColumn, leftDataSetId, rightColumn, rightDataSetId) =
                    await GetParamsForShadowTableCreationAsync(relationshipPreview, dataSetId, databaseName, tableName, cToken);

                var relationshipShadow = new ModelRelationshipShadow
                {
                    Id = relationshipPreview.Id,
                    ApplicationId = relationshipPreview.ApplicationId,
                    LeftFieldId = relationshipPreview.LeftFieldId,
                    RightFieldId = relationshipPreview.RightFieldId,

                    ShadowTable = await _storable.CreateModelRelationshipShadowTableInfoAsync(
                        leftColumn,
                        leftDataSetId,
                        rightColumn,
                        rightDataSetId,
                        relationshipPreview.ApplicationId,
                        cToken
                    )
                };
                AddLogForCreatedShadowTable(relationshipShadow.ShadowTable, reasonForConvert);
                _db.ModelRelationshipsShadowPreview.Remove(relationshipPreview);
                _db.ModelRelationshipsShadow.Add(relationshipShadow);
            }
        }

        /// <summary>
        /// Re-evaluates the relationships copied into the duplicated application against current
        /// load state, then saves every resulting change.
        /// </summary>
        public async Task HandleSpecificMessageAsync(DuplicatedApplicationMessage message, CancellationToken cToken = default)
        {
            string messageOfReason = $"duplicated application with id {message.OriginalApplicationId} to application with id {message.DuplicatedApplicationId}";
            var relationshipsShadow = await _db.ModelRelationshipsShadow.Include(x => x.LeftField).Include(x => x.RightField)
                .Where(x => x.ApplicationId == message.DuplicatedApplicationId).ToListAsync(cToken);
            var relationshipsPreview = await _db.ModelRelationshipsShadowPreview.Include(x => x.LeftField).Include(x => x.RightField)
                .Where(x => x.ApplicationId == message.DuplicatedApplicationId).ToListAsync(cToken);
            await ActualizeRelationshipsAsync(relationshipsShadow, relationshipsPreview, messageOfReason, cToken);
            await _db.SaveChangesAsync(cToken);
        }

        /// <summary>
        /// Checks each distinct data set used by the given relationships once, then rebuilds shadow
        /// tables for shadow records with both sides loaded. Any other shadow record is demoted,
        /// and previews with both sides loaded are promoted. Previews with either side unloaded are
        /// left as they are, and nothing is saved here.
        /// </summary>
        public async Task ActualizeRelationshipsAsync(
            IEnumerable<ModelRelationshipShadow> relationshipsShadow,
            IEnumerable<ModelRelationshipShadowPreview> relationshipsPreview,
            string reasonForActualize,
            CancellationToken cToken = default)
        {
            if (relationshipsShadow.Any() || relationshipsPreview.Any())
            {
                // Union removes duplicates, so an id shared by several relationships or sides
                // appears once in the sequence.
                var dataSetIds = relationshipsShadow.Select(x => x.LeftField.EtlTableId)
                    .Union(relationshipsShadow.Select(x => x.RightField.EtlTableId))
                    .Union(relationshipsPreview.Select(x => x.LeftField.EtlTableId))
                    .Union(relationshipsPreview.Select(x => x.RightField.EtlTableId));

                var loadedDataSetIds = new List<int>();
                var notLoadedDataSetIds = new List<int>();
                foreach (var dataSetId in dataSetIds)
                    if (!loadedDataSetIds.Contains(dataSetId) || !notLoadedDataSetIds.Contains(dataSetId))
                        if (await _storable.CheckDataSetLoadedAsync(dataSetId, cToken: cToken))
                            loadedDataSetIds.Add(dataSetId);
                        else
                            notLoadedDataSetIds.Add(dataSetId);

                // These Where and Except queries are deferred and are evaluated when the calls
                // below enumerate them, after loadedDataSetIds has been filled.
                var relationshipsShadowToActualize = relationshipsShadow.Where(x => loadedDataSetIds.Contains(x.LeftField.EtlTableId) && loadedDataSetIds.Contains(x.RightField.EtlTableId));
                var relationshipsShadowToConvert = relationshipsShadow.Except(relationshipsShadowToActualize);
                var relationshipsPreviewToConvert = relationshipsPreview.Where(x => loadedDataSetIds.Contains(x.LeftField.EtlTableId) && loadedDataSetIds.Contains(x.RightField.EtlTableId));

                // Every shadow record not selected for rebuilding, meaning one with at least one
                // side not loaded, is turned into a preview.
                ConvertToPreview(relationshipsShadowToConvert);
                await RecreateShadowTablesAsync(relationshipsShadowToActualize, reasonForActualize, cToken);
                await ConvertToShadowAsync(relationshipsPreviewToConvert, reasonForActualize, cToken);
            }
        }

        /// <summary>
        /// The imported application is matched by its ExternalId, not its own ApplicationId, and
        /// the relationships are then re-evaluated and saved as for a duplicate.
        /// </summary>
        public async Task HandleSpecificMessageAsync(ImportedApplicationMessage message, CancellationToken cToken = default)
        {
            string messageOfReason = $"imported application with original id {message.OriginalApplicationId} to application with id {message.ImportedApplicationId}";
            var relationshipsShadow = await _db.ModelRelationshipsShadow.Include(x => x.LeftField).Include(x => x.RightField)
                .Where(x => x.Application.ExternalId == message.ImportedApplicationId).ToListAsync(cToken);
            var relationshipsPreview = await _db.ModelRelationshipsShadowPreview.Include(x => x.LeftField).Include(x => x.RightField)
                .Where(x => x.Application.ExternalId == message.ImportedApplicationId).ToListAsync(cToken);
            await ActualizeRelationshipsAsync(relationshipsShadow, relationshipsPreview, messageOfReason, cToken);
            await _db.SaveChangesAsync(cToken);
        }
    }
}
