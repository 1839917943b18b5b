/*
 * Makes copies of data sets, either one at a time or as a batch, and passes ETL transfer calls on
 * to the loading service. A single copy is saved once to get its Id. Its fields, parameters and
 * transformations are then rebuilt as newly mapped entities and saved again, and a non-direct copy
 * is then loaded by an ETL transfer. A batch runs inside a transaction and copies the data sets in
 * list order, building maps from original ids to the new data sets and fields. After the loop it
 * points transformation targets inside the batch at the copies. Copies whose warehouse table could
 * be cloned skip the ETL transfer, and the others are transferred in the order
 * GetDataSetsInTransferOrder yields. In both paths LoadPropertiesAsync is awaited before the
 * original's collections are read.
 */
using AutoMapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models;
using ZaldeTec.DataHandlers;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Formulas.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.DirectModeValidation;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.MetaInformation.Implementation;
using ZaldeTec.Services.WordAdvisors.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core;
using LoggableActions = ZaldeTec.Core.Enums.LoggableActions;

namespace ZaldeTec.Services
{
    public sealed partial class DataSetsService : IDataSetsService
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ICredentialsService _credentialsService;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;
        private readonly IStringLocalizer<DataSourcesApiController> _dataSourcesLocalizer;             
        private readonly ILogger<DataSetsService> _logger;
        private readonly IUsersService _usersService;
        private readonly IAuditService _auditService;
        private readonly IMapper _mapper;
        private readonly IBackgroundProcessing _backgroundProcessing;
        private readonly DatabaseSettings _databaseSettings;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly IDwhService _dwhService;
        private readonly IDirectModeValidator _directModeValidator;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly IQueryDataService _queryDataService;
        private readonly IDataSetRepository _repository;
        private readonly IWordAdvisor _wordAdvisor;
        private readonly ISynonymGenerator _synonymGenerator;
        private readonly ISubDatasetsService _subDatasetsService;
        private readonly IModifyExpressionService _modifyExpressionService;
        private readonly IApplicationRepository _appRepo;
        private readonly IRelatedEntitiesService _relatedEntitiesService;
        private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
        private readonly IFilterService _filterService;
        private readonly IEtlLoadingService _etlLoadingService;
        private readonly IDwhSchemasProvider _dwhSchemasProvider;
        private readonly IDataSourceRepository _dataSourceRepository;
        private readonly ISettingsService _settingsService;
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        private readonly ICalendarDataSetsService _calendarDataSetsService;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;
        private readonly DwhDataSetMetaInformationService _dataSetMetaInformationService;
        private readonly IDataTransferJobsInfosService _dataTransferJobsInfosService;

        public DataSetsService(
            ZaldeTecDatabaseContext db,
            ICredentialsService credentialsService,
            IStringLocalizer<SharedResource> localizer,
            ILogger<DataSetsService> logger,
            IUsersService usersService,
            ISettingsService settingsService,
            IAuditService auditService,
            IMapper mapper,
            IStringLocalizer<DataSetsApiController> dataSetLocalizer,
            IStringLocalizer<DataSourcesApiController> dataSourcesLocalizer,
            IBackgroundProcessing backgroundProcessing,
            IOptions<DatabaseSettings> databaseSettings,
            IAccessCheckerFacade accessCheckerFacade,
            IDataTransferJobsInfosService jobsInfosService,
            IDataSetRepository repository,
            IWordAdvisor wordAdvisor,
            ISynonymGenerator synonymGenerator,
            IModifyExpressionService modifyExpressionService,
            IDwhService dwhService,
            IDirectModeValidator directModeValidator,
            IApplicationRepository appRepo,
            IRelatedEntitiesService relatedEntitiesService,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
            IDataHandlersService dataHandlersService, 
            IQueryDataService queryDataService,
            ISubDatasetsService subDatasetsService,
            IFilterService filterService,
            IDwhSchemasProvider dwhSchemasProvider,
            IEtlLoadingService etlLoadingService,
            IStringLocalizer<SharedResource> sharedLocalizer,
            IDataSourceRepository dataSourceRepository,
            ICalendarDataSetsService calendarDataSetsService,
            ITraceEventsLogger<TraceEventsLog> traceLogger, 
            DwhDataSetMetaInformationService dataSetMetaInformationService)
        {
            _db = db;
            _credentialsService = credentialsService;
            _localizer = localizer;
            _dataSetLocalizer = dataSetLocalizer;
            _dataSourcesLocalizer = dataSourcesLocalizer;
            _logger = logger;
            _usersService = usersService;
            _settingsService = settingsService;
            _auditService = auditService;
            _mapper = mapper;
            _backgroundProcessing = backgroundProcessing;
            // The options value is read once here, so later changes to the bound settings are not
            // seen by this instance.
            _databaseSettings = databaseSettings.Value;
            _accessCheckerFacade = accessCheckerFacade;
            _dwhService = dwhService;
            _subDatasetsService = subDatasetsService;
            _modifyExpressionService = modifyExpressionService;
            _directModeValidator = directModeValidator;
            _appRepo = appRepo;
            _relatedEntitiesService = relatedEntitiesService;
            _transactionManager = transactionManager;
            _dataHandlersService = dataHandlersService;
            _queryDataService = queryDataService;
            _filterService = filterService;
            _etlLoadingService = etlLoadingService;
            _repository = repository;
            _wordAdvisor = wordAdvisor;
            _synonymGenerator = synonymGenerator;
            _usersService = usersService;
            _sharedLocalizer = sharedLocalizer;
            _dwhSchemasProvider = dwhSchemasProvider;
            _dataSourceRepository = dataSourceRepository;
            _calendarDataSetsService = calendarDataSetsService;
            _traceLogger = traceLogger;
            _dataSetMetaInformationService = dataSetMetaInformationService;

            _dataTransferJobsInfosService = jobsInfosService;
        }

        /// <summary>
        /// Delegates to the loading service and adds no logic of its own.
        /// </summary>
        public Task ClearDataTransferJobInfosAsync(CancellationToken cToken = default)
        {
            return _etlLoadingService.ClearDataTransferJobInfoAsync(cToken);
        }

        /// <summary>
        /// When run as a Hangfire job, a failed run is not retried and is deleted rather than kept
        /// as failed. The duplication methods below call this directly and await the transfer
        /// inline instead.
        /// </summary>
        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        public Task StartEtlTransferAsync(
            int etlTableId,
            string userId,
            bool startFromCrone = false,
            bool etl = false,
            CancellationToken cToken = default)
        {
            // All flags are passed through unchanged. The duplication paths always pass etl: true
            // and leave startFromCrone false.
            return _etlLoadingService.StartEtlTransferAsync(etlTableId, userId, startFromCrone, etl, cToken);
        }

        /// <summary>
        /// Saves the copy in two steps. The first save gives the copy its Id, which the sub-dataset
        /// tree node needs. The second save stores the copied children and the node. Unlike the
        /// bulk path, this path never clones a loaded table, so every non-direct copy is filled by
        /// an ETL transfer.
        /// </summary>
        public async Task<DataSet> DuplicateDataSetAsync(DataSet dataSet, string ownerId, CancellationToken cToken = default)
        {
            // Every existing data set name is loaded so that the copy's name is picked against all
            // of them.
            var datasetNames = await _db.DataSets.Select(x => x.Name).ToArrayAsync(cToken);
            var duplicatedDataSet = _mapper.Map<DataSet>(dataSet);
            duplicatedDataSet.Name = NamingHelper.GetNameToCopy(dataSet.Name, datasetNames);
            duplicatedDataSet.CreateDate = DateTime.UtcNow;
            duplicatedDataSet.OwnerId = ownerId;
            // The copy is added and saved before its children are attached, so
            // duplicatedDataSet.Id is set by the time the tree node uses it.
            await _db.AddAsync(duplicatedDataSet, cToken);
            await _db.SaveChangesAsync(cToken);

            // The original's Fields, Parameters and DataSetTransformations are read only after
            // this load. The ?? fallbacks below still treat a null collection as empty.
            await LoadPropertiesAsync(dataSet, cToken);

            // Дублирование колонок
            // Не добавлять всю коллекцию в дубль датасета, так как при добавлении в контекст, все колонки тоже становятся новыми для контекста
            // Таким образом будут созданы полные копии колонок
            duplicatedDataSet.Fields = (dataSet.Fields ?? new List<DataSetField>())
                .Select(originalField => _mapper.Map<DataSetField>(originalField))
                .ToList();

            // Дублирование параметров (не включает параметр файла - он должен остаться на исходном датасете)
            duplicatedDataSet.Parameters = GetDuplicatedDataSetParameters(dataSet.Parameters);

            // Дублирование блоков преобразования
            duplicatedDataSet.DataSetTransformations = (dataSet.DataSetTransformations ?? new List<DataSetTransformation>())
                .Select(originalTransformation => _mapper.Map<DataSetTransformation>(originalTransformation))
                .ToList();

            // The copy starts with an empty job history, so no transfer records are shared with
            // the original.
            duplicatedDataSet.DataTransferJobInfos = new List<DataTransferJobInfo>();

            // A sub-dataset copy gets a new tree node with the original node's ParentId and
            // TreeId, so it sits next to the original in the same tree.
            if (dataSet.Type == EtlTableType.SubDataset)
            {
                var subDatasetTreeNode = await _subDatasetsService.GetSubDatasetTreeNodeAsync(dataSet, cToken);
                var duplicatedSubDatasetTreeNode = new SubDatasetTreeNode
                {
                    DatasetId = duplicatedDataSet.Id,
                    ParentId = subDatasetTreeNode.ParentId,
                    TreeId = subDatasetTreeNode.TreeId,
                };

                await _db.AddAsync(duplicatedSubDatasetTreeNode, cToken);
            }

            // Update attaches the copy and its newly built collections, so the next SaveChanges
            // writes them together with the tree node.
            _db.DataSets.Update(duplicatedDataSet);

            await _db.SaveChangesAsync(cToken);

            // Direct data sets have no stored table to fill, so only non-direct copies start a
            // transfer. The transfer is awaited here before the audit record is written.
            if (!duplicatedDataSet.IsDirect)
                await StartEtlTransferAsync(duplicatedDataSet.Id, ownerId, etl: true, cToken: cToken);

            // The audit record is written after both saves, so it carries the copy's final Id and
            // name.
            await _auditService.AddEventAuditRecordAsync(LoggableActions.LoggableAction.Duplicate, "dataSet", duplicatedDataSet.Name,
                duplicatedDataSet.Id, "Success", $"Duplicated dataset from: {dataSet.Name} (ID: {dataSet.Id})");

            return duplicatedDataSet;
        }

        /// <summary>
        /// Wraps the batch copy in a transaction. Any exception, including cancellation, is rolled
        /// back and returned as an error result rather than thrown.
        /// </summary>
        public async Task<IOperationResult<BulkDuplicateDataSetsResult>> BulkDuplicateDataSetsAsync(
            IReadOnlyList<DataSet> dataSets,
            string ownerId,
            CancellationToken cToken = default)
        {
            // Application duplication calls this inside its own transaction; the copy then joins it.
            await using var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

            try
            {
                var result = await BulkDuplicateInnerAsync(dataSets, ownerId, cToken);
                // The commit runs only after every copy, the transformation rewrite and the
                // transfers have finished.
                await transaction.CommitIfNotNullAsync(cToken);
                return OperationResult.Success(result);
            }
            catch (Exception ex)
            {
                await transaction.RollbackIfNotNullAsync(cToken);
                return OperationResult.Error<BulkDuplicateDataSetsResult>(ex);
            }
        }

        /// <summary>
        /// Returns a map from each original data set id to its copy and a map from each original
        /// field id to the copied field entity. The rest of the application duplication can use
        /// these to remap its own references.
        /// </summary>
        private async Task<BulkDuplicateDataSetsResult> BulkDuplicateInnerAsync(
            IReadOnlyList<DataSet> dataSets,
            string ownerId,
            CancellationToken cToken = default)
        {
            // Keyed by the original data set id. If an original appears twice in the list, its
            // later copy overwrites the earlier entry here.
            var result = new Dictionary<int, DataSet>();
            var originalToNewFieldsMapping = new Dictionary<int, DataSetField>();
            var duplicatedDataSetIdsWithCopiedData = new HashSet<int>();
            // Names are read once before the loop, so copies made earlier in this batch are not in
            // this array.
            var datasetNames = await _db.DataSets.Select(x => x.Name).ToArrayAsync(cToken);

            foreach (var dataSet in dataSets)
            {
                var duplicatedDataSet = _mapper.Map<DataSet>(dataSet);
                duplicatedDataSet.Name = NamingHelper.GetNameToCopy(dataSet.Name, datasetNames);
                duplicatedDataSet.CreateDate = DateTime.UtcNow;
                duplicatedDataSet.OwnerId = ownerId;

                await LoadPropertiesAsync(dataSet, cToken);

                // The original field id is kept next to each mapped copy so that references can
                // later be translated from old field ids to the new entities.
                var duplicatedFields = (dataSet.Fields ?? new List<DataSetField>())
                    .Select(originalField => new
                    {
                        OriginalId = originalField.Id,
                        Duplicated = _mapper.Map<DataSetField>(originalField)
                    })
                    .ToList();
                // The map spans all data sets in the batch. This lets a transformation in one copy
                // be pointed at a field copied from another data set.
                originalToNewFieldsMapping.AddRange(duplicatedFields.ToDictionary(x => x.OriginalId, x => x.Duplicated));
                duplicatedDataSet.Fields = new List<DataSetField>(duplicatedFields.Select(x => x.Duplicated));
                duplicatedDataSet.Parameters = GetDuplicatedDataSetParameters(dataSet.Parameters);
                duplicatedDataSet.DataSetTransformations = (dataSet.DataSetTransformations ?? new List<DataSetTransformation>())
                    .Select(originalTransformation => _mapper.Map<DataSetTransformation>(originalTransformation))
                    .ToList();
                duplicatedDataSet.DataTransferJobInfos = new List<DataTransferJobInfo>();

                // Saving each copy at once gives it and its fields database Ids. The tree node,
                // table name and meta-information copy below all rely on these Ids.
                await _db.DataSets.AddAsync(duplicatedDataSet, cToken);
                await _db.SaveChangesAsync(cToken);

                if (dataSet.Type == EtlTableType.SubDataset)
                {
                    // The tree node copy is saved straight away, inside the same transaction as
                    // the data set.
                    await _subDatasetsService.DuplicateSubDatasetTreeNodeAsync(dataSet, duplicatedDataSet, cToken);
                    await _db.SaveChangesAsync(cToken);
                }

                // The && short-circuits, so direct copies never try to clone a table. For the
                // others, true means the original's loaded table was cloned.
                var hasCopiedData = !duplicatedDataSet.IsDirect && await DuplicateLoadedDataSetTableAsync(dataSet, duplicatedDataSet, cToken);

                if (hasCopiedData)
                    duplicatedDataSetIdsWithCopiedData.Add(duplicatedDataSet.Id);

                // The field map is rebuilt with the new field Ids, which are set because of the
                // save above. For example, original field 10 copied to field 55 becomes the pair
                // 10→55.
                await _dataSetMetaInformationService.CopyMetaInformationAsync(dataSet.Id, duplicatedDataSet.Id,
                    duplicatedFields.ToDictionary(x => x.OriginalId, x => x.Duplicated.Id), cToken);

                await _auditService.AddEventAuditRecordAsync(LoggableActions.LoggableAction.Duplicate, "dataSet", duplicatedDataSet.Name,
                    duplicatedDataSet.Id, "Success", $"Duplicated dataset from: {dataSet.Name} (ID: {dataSet.Id})");

                // Stored only after every step for this data set has succeeded. A failure earlier
                // in the loop propagates and rolls back the batch.
                result[dataSet.Id] = duplicatedDataSet;
            }

            // Runs after the loop so that a transformation can be remapped to a data set later in
            // the list than its own.
            UpdateDuplicatedDataSetTransformations(dataSets, result, originalToNewFieldsMapping);

            // Persists the transformation updates marked in
            // UpdateDuplicatedDataSetTransformations.
            await _db.SaveChangesAsync(cToken);

            // Only non-direct copies with no cloned table are transferred. A copy whose data was
            // cloned already has it, so running ETL on it again is skipped.
            foreach (var duplicatedDataSet in GetDataSetsInTransferOrder(result))
            {
                if (!duplicatedDataSet.IsDirect && !duplicatedDataSetIdsWithCopiedData.Contains(duplicatedDataSet.Id))
                    await StartEtlTransferAsync(duplicatedDataSet.Id, ownerId, etl: true, cToken: cToken);
            }

            return new BulkDuplicateDataSetsResult
            {
                DataSetsMap = result,
                FieldMap = originalToNewFieldsMapping
            };
        }

        /// <summary>
        /// Tries to fill the copy by cloning the original's warehouse table. Returns false, leaving
        /// the copy to an ETL transfer, when the original has no loaded data.
        /// </summary>
        private async Task<bool> DuplicateLoadedDataSetTableAsync(
            DataSet dataSet,
            DataSet duplicatedDataSet,
            CancellationToken cToken)
        {
            var dwh = _dataHandlersService.GetDataWarehouseHandler(dataSet);
            // A handler that cannot store data raises an exception. In the bulk path this rolls
            // back the whole batch.
            if (dwh is not IStorable storableDwh)
                throw new InvalidOperationException(_dataSetLocalizer["SpecifiedCannotBeAstorable"].ToString());

            // An unloaded original has nothing to clone, so the caller falls back to an ETL
            // transfer for the copy.
            if (!await storableDwh.CheckDataSetLoadedAsync(dataSet, false, false, cToken))
                return false;

            // The schema is looked up by the original's id and used for both tables, so the cloned
            // table lands in the same schema as the source.
            var schemaName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(dataSet.Id, cToken);
            var dataSetTableName = DwhTableNameHelper.GetEtlTableName(dataSet);
            var duplicatedDataSetTableName = DwhTableNameHelper.GetEtlTableName(duplicatedDataSet);

            // The source and target table names come from the same helper, applied to the original
            // and to the saved copy.
            await dwh.DuplicateTableAsync(schemaName, dataSetTableName, duplicatedDataSetTableName, true, cToken);

            // Copies the original's last successful transfer record to the copy, since the cloned
            // table holds data from that load.
            await _dataTransferJobsInfosService.CopyLastSuccessDataTransferInfoAsync(dataSet.Id, duplicatedDataSet.Id, cToken);

            return true;
        }

        /// <summary>
        /// A null parameter collection yields an empty list. The name check is an exact,
        /// case-sensitive string comparison.
        /// </summary>
        private List<DataSetParameter> GetDuplicatedDataSetParameters(
            IEnumerable<DataSetParameter> parameters)
        {
            return (parameters ?? Array.Empty<DataSetParameter>())
                .Where(parameter => parameter.Name != "FilesInfo")
                .Select(parameter => _mapper.Map<DataSetParameter>(parameter))
                .ToList();
        }

        /// <summary>
        /// Points transformation targets in the copies at the copied data sets and fields when the
        /// target was also part of the batch. Targets outside the batch keep their original id and
        /// name.
        /// </summary>
        private void UpdateDuplicatedDataSetTransformations(
            IReadOnlyList<DataSet> originalDataSets,
            IReadOnlyDictionary<int, DataSet> originalToDuplicatedDataSets,
            IReadOnlyDictionary<int, DataSetField> originalToDuplicatedFields)
        {
            var originalToDuplicatedDataSetNames = GetOriginalToDuplicatedDataSetNames(originalDataSets, originalToDuplicatedDataSets);

            foreach (var duplicatedDataSet in originalToDuplicatedDataSets.Values)
            {
                // A null transformation collection is skipped as empty.
                foreach (var transformation in duplicatedDataSet.DataSetTransformations ?? new List<DataSetTransformation>())
                {
                    // Transformations with no typed parameters have nothing to remap and are left
                    // untouched.
                    var transformParameters = transformation.TransformationTyped;
                    if (transformParameters == null)
                        continue;

                    var hasChanges = false;

                    // Matching by id comes first. For example, if original 7 was copied as 42,
                    // TargetDataSetId 7 becomes 42 and the name becomes the copy's name.
                    if (transformParameters.TargetDataSetId.HasValue &&
                        originalToDuplicatedDataSets.TryGetValue(transformParameters.TargetDataSetId.Value, out var targetDataset))
                    {
                        transformParameters.TargetDataSetId = targetDataset.Id;
                        transformParameters.TargetDataSetName = targetDataset.Name;
                        hasChanges = true;
                    }
                    else if (!string.IsNullOrEmpty(transformParameters.TargetDataSetName) &&
                             originalToDuplicatedDataSetNames.TryGetValue(transformParameters.TargetDataSetName, out var duplicatedDataSetName))
                    {
                        transformParameters.TargetDataSetName = duplicatedDataSetName;
                        hasChanges = true;
                    }

                    // Field ids are looked up across every data set in the batch. The copied
                    // field's Id is set because each copy was saved in the loop.
                    if (transformParameters.TargetDataColumnSetId.HasValue &&
                        originalToDuplicatedFields.TryGetValue(transformParameters.TargetDataColumnSetId.Value, out var targetField))
                    {
                        transformParameters.TargetDataColumnSetId = targetField.Id;
                        hasChanges = true;
                    }

                    // Only transformations whose parameters changed are marked for update, and the
                    // caller saves them.
                    if (hasChanges)
                        _db.DataSetTransformations.Update(transformation);
                }
            }
        }

        /// <summary>
        /// Maps each original name to its copy's name using ordinal, case-sensitive keys. Originals
        /// or copies with an empty name, and originals without a copy, are left out.
        /// </summary>
        private static Dictionary<string, string> GetOriginalToDuplicatedDataSetNames(
            IReadOnlyList<DataSet> originalDataSets,
            IReadOnlyDictionary<int, DataSet> originalToDuplicatedDataSets)
        {
            var originalToDuplicatedDataSetNames = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var originalDataSet in originalDataSets)
            {
                if (!string.IsNullOrEmpty(originalDataSet.Name) &&
                    originalToDuplicatedDataSets.TryGetValue(originalDataSet.Id, out var duplicatedDataSet) &&
                    !string.IsNullOrEmpty(duplicatedDataSet.Name))
                {
                    // TryAdd keeps the first mapping when two originals share a name, so later
                    // ones with the same name do not replace it.
                    originalToDuplicatedDataSetNames.TryAdd(originalDataSet.Name, duplicatedDataSet.Name);
                }
            }

            return originalToDuplicatedDataSetNames;
        }
    }        
}
