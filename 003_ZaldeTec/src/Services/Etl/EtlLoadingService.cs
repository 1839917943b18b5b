/*
 * Runs warehouse reloads of ETL tables as background jobs, either full or incremental, and prunes
 * old reload journal records. Both entry points load the table, skip direct data sets, and build
 * an event publisher with two shadow-table subscribers that is told Started. They then record a
 * job info and open a reload logger, and pass a transfer delegate to HandleTransferAsync. That
 * method runs the delegate, sets the job status to Finished, Failed or Crashed, schedules the next
 * run, saves the context and publishes Completed. The full path stages data in a temp table,
 * ensures a QVD header transformation and calls the warehouse LoadDataAsync. The incremental path
 * builds an IncrementalLoader instead, and all steps share one database context.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.Implementation;
using ZaldeTec.DataHandlers.IncrementalLoad.Validation;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.SubDataset;
using ZaldeTec.Exceptions.IncrementalLoading;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.MetaInformation.Implementation;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Services.Etl;

/// <inheritdoc cref="DataSetLoadChecker" />
/// <inheritdoc cref="IEtlLoadingService" />
public sealed partial class EtlLoadingService : DataSetLoadChecker, IEtlLoadingService
{
    /// <summary>
    /// Fallback warehouse name for log text, used when the storable is not an AbstractDataHandler
    /// or its type is neither PostgreSQL nor Clickhouse.
    /// </summary>
    private const string DEFAULT_DWH_NAME = "DWH";
    private readonly IDataHandlersService _dataHandlersService;
    private readonly DatabaseSettings _databaseSettings;
    private readonly ILogger<EtlLoadingService> _logger;
    private readonly IDataTransferJobsInfosService _jobsInfosService;
    private readonly IPublisherFactory _publisherFactory;
    private readonly IEtlReloadingLoggerFactory _etlReloadingLoggerFactory;
    private readonly DwhDataSetMetaInformationService _dataSetMetaInformation;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// constructor with parameters
    /// </summary>
    /// <param name="dbContext">database context from external</param>
    /// <param name="dataHandlersService">data handlers service</param>
    /// <param name="databaseSettings">database settings</param>
    /// <param name="logger">common logging</param>
    /// <param name="jobsInfosService">data transfer jobs infos service</param>
    public EtlLoadingService(ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService,
        IOptions<DatabaseSettings> databaseSettings, ILogger<EtlLoadingService> logger,
        IDataTransferJobsInfosService jobsInfosService, IPublisherFactory publisherFactory,
        IEtlReloadingLoggerFactory etlReloadingLoggerFactory, DwhDataSetMetaInformationService dataSetMetaInformation,
        ISettingsService settingsService)
        : base(dbContext)
    {
        // Every query and SaveChangesAsync in this class goes through this property, and the
        // subscribers built per run receive the same instance, so they share one change tracker.
        DatabaseContext = dbContext;
        _dataHandlersService = dataHandlersService;
        // The settings value is read once here; the incremental path takes the warehouse schema
        // name from this captured object.
        _databaseSettings = databaseSettings.Value;
        _logger = logger;
        _jobsInfosService = jobsInfosService;
        _publisherFactory = publisherFactory;
        _etlReloadingLoggerFactory = etlReloadingLoggerFactory;
        _dataSetMetaInformation = dataSetMetaInformation;
        _settingsService = settingsService;
    }

    /// <inheritdoc />
    public ZaldeTecDatabaseContext DatabaseContext { get; set; }

    /// <inheritdoc />
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task StartEtlTransferAsync(int etlTableId, string userId, bool startFromCrone = false, bool etl = false,
        CancellationToken cToken = default)
    {
        try
        {
            // The table is fetched without its data source, which is attached separately below.
            var etlTable = await DatabaseContext.EtlTables.FirstOrDefaultAsync(x => x.Id == etlTableId, cToken);
            if (etlTable is null)
            {
                // A deleted table leaves a recurring job behind, so it is removed here and the
                // scheduler stops firing for this id; the incremental entry point builds the same
                // key.
                RecurringJob.RemoveIfExists($"etl_loader_dataSet_{etlTableId}");
                return;
            }

            // with enabled changes data source immediately
            var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);
            // Parameters are included because LoadDataIntoTempTableAsync reads the is_shared
            // parameter from them. FirstAsync throws when the data source row is missing, and the
            // general catch below logs and rethrows that.
            etlTable.DataSource = await DatabaseContext.DataSources.Include(x => x.Parameters)
                .FirstAsync(x => x.Id == dataSourceId, cToken);
            await StartEtlTransferInternalAsync(etlTable, userId, startFromCrone, etl, cToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("{LogInfo}",
                string.Format("The background processing server sent a cancel signal. Information about the background work: {0}",
                    nameof(StartEtlTransferAsync)));
            // Rethrowing lets the Hangfire server see the cancellation instead of a completed job.
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while executing method: {MethodName}", nameof(StartEtlTransferAsync));
            // With AutomaticRetry set to zero attempts, this rethrow ends the job as failed
            // without a retry.
            throw;
        }
    }

    private async Task StartEtlTransferInternalAsync(EtlTable etlTable, string userId, bool startFromCrone = false,
        bool etl = false, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
        // The public entry point attaches DataSource before calling, and
        // LoadDataIntoTempTableAsync relies on this guard for its non-null assertion.
        ArgumentNullException.ThrowIfNull(etlTable.DataSource, nameof(etlTable.DataSource));

        cToken.ThrowIfCancellationRequested();

        // Direct datasets hold no warehouse copy and return here with no job info, events or
        // schedule change.
        if (etlTable is DataSet { IsDirect: true })
        {
            return;
        }

        // The etl flag goes only into handler selection.
        var dataSourceHandler = _dataHandlersService.GetDataSourceHandler(etlTable, etl);
        var dataWarehouse = _dataHandlersService.GetDefaultStorableHandler();

        // Создаёт и при необходимости раскрывает Shadow-таблицы 
        var eventsPublisher = _publisherFactory.CreatePublisher();
        // Subscribers must be attached before the first notification, or they miss
        // Started.
        eventsPublisher.AddSubscriber(
            new ShadowRelationshipsActualizerSubscriber(DatabaseContext, dataWarehouse, _logger));
        eventsPublisher.AddSubscriber(new ShadowTablesCleanerSubscriber(DatabaseContext, dataWarehouse, _logger));

        // Started goes out before any job info exists; its Completed counterpart is sent only from
        // the finally block of HandleTransferAsync.
        await eventsPublisher.NotifySubscribersAsync(
            new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.Started), cToken);

        // This id is used only for the reload logger's arguments in the full path.
        var transferId = Guid.NewGuid();
        // Scheduled runs are attributed to the fixed ZALDETEC user instead of the caller.
        string currentUserId = startFromCrone ? "ZALDETEC" : userId;
        var currentTransferJob = await PrepareTransferJobAsync(etlTable, currentUserId, cToken);

        var loggerArgs = new EtlLoggerCreationArgs(transferId, currentUserId, etlTable.Id);
        // The logger is disposed only after HandleTransferAsync returns or throws, so its finally
        // block can still write logs.
        await using var etlLogger = await _etlReloadingLoggerFactory.CreateLoggerAsync(loggerArgs, cToken);

        // The delegate defers the actual load so HandleTransferAsync can wrap it; it receives the
        // caller's userId, which on scheduled runs differs from currentUserId recorded on the job.
        await HandleTransferAsync(etlTable, currentTransferJob, eventsPublisher, etlLogger,
            currentUserId, GetStorableName(dataWarehouse),
            () => ProceedEtlTransferInternalAsync(etlTable, dataSourceHandler, dataWarehouse, etlLogger, eventsPublisher,
                userId, startFromCrone, cToken), true, cToken);
    }

    private async Task LoadDataIntoTempTableAsync(EtlTable etlTable, IDataSource dataSourceHandler, IStorable dataWarehouse,
        bool startFromCrone, IEtlReloadingLogger etlLogger, CancellationToken cancellationToken)
    {
        // Shared means a parameter named is_shared, matched case-insensitively, whose Value equals
        // true.ToString(), which is "True"; the value match is exact, so "true" counts as not
        // shared.
        var isShared = etlTable.DataSource?.Parameters?.Find(x => x.Name != null &&
                                                                  x.Name.Equals("is_shared",
                                                                      StringComparison.OrdinalIgnoreCase))?.Value ==
                       true.ToString();
        // We do not create a temporary table in the case of a dataset whose source is a database-datasource
        // (unless shared, as the older copy .2.cs has it; LoadDataAsync reads a database source itself)
        if (!isShared && dataSourceHandler.DataSourceCategory is DataSourceCategory.DB)
            return;
        // The data source was checked for null in StartEtlTransferInternalAsync, which is the only
        // caller path here.
        await dataWarehouse.LoadDataIntoTempTableAsync(etlTable.DataSource!, etlLogger, etlTable, startFromCrone, cancellationToken);
    }

    /// <inheritdoc />
    public async Task StartIncrementalEtlTransferAsync(IIncrementalContext context, bool startFromCrone,
        string userId, CancellationToken cToken = default)
    {
        // Only DataSet rows are looked up here, with Parameters and DataSource, which
        // PrepareTransferJobAsync and the QVD check read.
        var dataSet = await DatabaseContext.DataSets
            .Include(i => i.Parameters)
            .Include(i => i.DataSource)
            .FirstOrDefaultAsync(f => f.Id == context.SourceDataSetId, cToken);


        if (dataSet is null)
        {
            RecurringJob.RemoveIfExists($"etl_loader_dataSet_{context.SourceDataSetId}");
            return;
        }

        // A direct data set returns before any publisher, job info or schedule change is made.
        if (dataSet.IsDirect)
        {
            return;
        }

        // Настройка паблишера
        var eventsPublisher = _publisherFactory.CreatePublisher();
        // The storable comes from the same default handler as the full path, so shadow subscribers
        // act on the same warehouse.
        var storable = _dataHandlersService.GetDefaultStorableHandler();
        eventsPublisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(DatabaseContext, storable, _logger));
        eventsPublisher.AddSubscriber(new ShadowTablesCleanerSubscriber(DatabaseContext, storable, _logger));

        await eventsPublisher.NotifySubscribersAsync(
            new DataSetLoadingMessage(dataSet.Id, DataSetLoadingEventStage.Started), cToken);

        // The job record receives the raw userId, while the loading context and logger receive the
        // ZALDETEC substitution on scheduled runs.
        var currentTransferJob = await PrepareTransferJobAsync(dataSet, userId, cToken);
        var incLoadingContext = new IncrementalLoadContext()
        {
            UserId = startFromCrone ? "ZALDETEC" : userId,
            DatasetDestinationSchemaName = _databaseSettings.DataWarehouse.Sources.All.SchemaName
        };

        // Guid.Parse requires TransferId in Guid text form; a FormatException here escapes before
        // HandleTransferAsync, so no Completed event is sent.
        var loggerArgs = new EtlLoggerCreationArgs(Guid.Parse(incLoadingContext.TransferId), incLoadingContext.UserId,
            context.SourceDataSetId);
        await using var etlLogger = await _etlReloadingLoggerFactory.CreateLoggerAsync(loggerArgs, cToken);

        // Passing false skips the metadata refresh that full loads perform after success.
        await HandleTransferAsync(dataSet, currentTransferJob, eventsPublisher, etlLogger,
            incLoadingContext.UserId, GetStorableName(storable),
            () => ProceedIncrementalEtlTransferAsync(context, incLoadingContext, etlLogger, eventsPublisher, cToken),
            false, cToken);
    }

    /// <summary>
    /// Очищает записи журнала перезагрузок наборов связанных с удаленными элементами ETL
    /// </summary>
    /// <param name="cToken"></param>
    public async Task ClearDataTransferJobInfoAsync(CancellationToken cToken = default)
    {
        try
        {
            //получаем дату по которую должны сохраняться журналы перегрузки наборов
            var securityLogsLifetime = _settingsService.GetSettingsByGroup<SecuritylogsSettings>().SecurityLogsLifetime
                .GetValue<int>();
            // A lifetime of zero or less disables pruning entirely.
            if (securityLogsLifetime > 0)
            {
                // With a lifetime of 30, records that ended or started more than 30 days before
                // now become deletion candidates.
                var comparedTime = DateTime.UtcNow.AddDays(-securityLogsLifetime);

                // For each EtlTableId, the newest MaxDataTransferJobInfoCountForDataSet records by
                // DateEnd are kept regardless of age; the lists are materialized so the loop can
                // append to them.
                var savedRecordsDict = await DatabaseContext.DataTransferJobInfos.GroupBy(x => x.EtlTableId)
                    .Select(x => new
                    {
                        x.Key,
                        Infos = x.OrderByDescending(y => y.DateEnd)
                            .Take(ZaldeTecConstants.MaxDataTransferJobInfoCountForDataSet).ToList()
                    })
                    .ToDictionaryAsync(p => p.Key, p => p.Infos, cToken);


                // Only schedulers of tables that have journal records are fetched, with just the
                // two columns the loop needs.
                var enabledSchedulers = await DatabaseContext.DataSetLoadSchedulers.AsNoTracking()
                    .Where(sch => savedRecordsDict.Keys.Contains(sch.EtlTableId))
                    .Select(sch => new { sch.EtlTableId, sch.IsEnabled }).ToListAsync(cToken);

                foreach (var item in savedRecordsDict)
                {
                    // Only when none of the kept records is InProgress, and the schedule is enabled,
                    // is the latest success kept as well.
                    if (item.Value.All(r => r.Status != DataTransferJobStatus.InProgress))
                    {
                        // At least one enabled scheduler row for the table is enough.
                        if (enabledSchedulers.Any(sch => sch.EtlTableId == item.Key && sch.IsEnabled))
                        {
                            // The status is compared by its numeric value against
                            // DataTransferJobStatus.Finished. The latest success by DateStart survives even
                            // when it is older than the kept window.
                            var lastRecord = await DatabaseContext.DataTransferJobInfos
                                .Where(j => j.EtlTableId == item.Key && ((int)j.Status) == (int)DataTransferJobStatus.Finished)
                                .OrderByDescending(j => j.DateStart)
                                .FirstOrDefaultAsync(cToken);
                            // The latest success may already be among the kept records; a
                            // duplicate id is harmless because the delete only tests membership.
                            if (lastRecord is not null)
                                item.Value.Add(lastRecord);
                        }
                    }
                }

                //формируем массив идентификаторов (чтобы не добавлялись записи которые вставили во время работы метода) 
                var savedRecordsIds = savedRecordsDict.SelectMany(x => x.Value.Select(y => y.Id)).ToArray();

                //выполняем удаление
                cToken.ThrowIfCancellationRequested();
                // A record's age is its DateEnd when set, otherwise its DateStart.
                // ExecuteDeleteAsync issues one DELETE in the database, bypassing the change
                // tracker, and returns the affected row count.
                var deletedCount = await DatabaseContext.DataTransferJobInfos.Where(x =>
                        (x.DateEnd == null ? x.DateStart < comparedTime : x.DateEnd < comparedTime) &&
                        !savedRecordsIds.Contains(x.Id))
                    .ExecuteDeleteAsync(cToken);

                _logger.LogInformation("Удалено записей в журналах перегрузки наборов {deletedCount}", deletedCount);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("{LogInfo}",
                string.Format("The background processing server sent a cancel signal. Information about the background work: {0}",
                    nameof(ClearDataTransferJobInfoAsync)));
            // As in StartEtlTransferAsync, cancellation is logged at information level and then
            // rethrown.
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while executing method: {MethodName}", nameof(ClearDataTransferJobInfoAsync));
            throw;
        }
    }

    private static string GetStorableName(IStorable storable)
    {
        // Handlers that are not AbstractDataHandler, or that have other types, all report
        // DEFAULT_DWH_NAME.
        var dataWarehouse = storable as AbstractDataHandler;
        return dataWarehouse is null
            ? DEFAULT_DWH_NAME
            : dataWarehouse.Type switch
            {
                DataSourceType.PostgreSQL => "Postgres",
                DataSourceType.Clickhouse => "Clickhouse",
                _ => DEFAULT_DWH_NAME
            };
    }

    private async Task<DataTransferJobInfo> PrepareTransferJobAsync(EtlTable etlTable, string userId,
        CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));

        // The start info is created or updated by the jobs service; status and end time are later
        // set on this same object.
        DataTransferJobInfo currentTransferJob = await _jobsInfosService.UpsertDataTransferStartInfoAsync(etlTable, userId,
            cToken);
        // Transformation ids are captured in SortOrder order before the load; a header added later
        // by ApplyQvdTransformationAsync is not in this list on that run.
        currentTransferJob.Transformations = await DatabaseContext.DataSetTransformations
            .Where(t => t.EtlTableId == etlTable.Id)
            .OrderBy(t => t.SortOrder)
            .Select(t => t.Id)
            .ToListAsync(cToken);

        // Adding dataset query from EtlTable entity to DataTransferJobInfo
        if (etlTable is DataSet dataSet && dataSet.DataSource?.DataSourceType == DataSourceType.QVD)
        {
            // The query is copied only when the data set's own data source is QVD; it stays null
            // when no QueryString parameter exists.
            currentTransferJob.DatasetQuery = await DatabaseContext.DataSetParameters
                .Where(p => p.EtlTableId == dataSet.Id)
                .Where(p => p.Name == "QueryString")
                .Select(p => p.Value)
                .FirstOrDefaultAsync(cToken);
        }

        return currentTransferJob;
    }

    private async Task ProceedEtlTransferInternalAsync(EtlTable etlTable, IDataSource dataSourceHandler,
        IStorable dataWarehouse, IEtlReloadingLogger etlLogger, IPublisher eventsPublisher,
        string userId, bool startFromCrone, CancellationToken cToken)
    {
        // Staging comes first, and the header transformation is inserted before LoadDataAsync is
        // called.
        await LoadDataIntoTempTableAsync(etlTable, dataSourceHandler, dataWarehouse, startFromCrone, etlLogger, cToken);
        if (etlTable is DataSet dataSet)
        {
            await ApplyQvdTransformationAsync(dataSet, userId, cToken);
        }

        await dataWarehouse.LoadDataAsync(etlTable, userId, etlLogger, startFromCrone, eventsPublisher, cToken);
    }

    /// <summary>
    /// QVD data reaches the temp table with hashed column names and the raw names in its first row
    /// (see QvdDataHandler and the folder loader's is_hashed_titles step). A QVD data set therefore
    /// needs a header transformation as its first step; one is added, owned by the starting user or
    /// else by the data set's owner, when the data set has none. Other data sets are left as they are.
    /// </summary>
    private async Task ApplyQvdTransformationAsync(DataSet dataSet, string userId, CancellationToken cToken)
    {
        // A folder data set names its file type in the file_type parameter.
        var fileType = await DatabaseContext.DataSetParameters
            .Where(p => p.EtlTableId == dataSet.Id && p.Name == "file_type")
            .Select(p => p.Value)
            .FirstOrDefaultAsync(cToken);
        // A data set counts as QVD through its data source type or through file_type parsed as an
        // enum name; a null or unknown file_type fails TryParse and is ignored.
        var isQvd = dataSet.DataSource?.DataSourceType == DataSourceType.QVD
                    || (Enum.TryParse<DataSourceType>(fileType, out var parsedFileType) && parsedFileType == DataSourceType.QVD);
        if (!isQvd)
        {
            return;
        }

        // Transformation types are stored and compared by enum name.
        var headerType = SerializationTypes.Enums.DataSetTransformationType.header.ToString();
        var transformations = await DatabaseContext.DataSetTransformations
            .Where(t => t.EtlTableId == dataSet.Id)
            .ToListAsync(cToken);
        // Any existing header, wherever it sits, stops the insert; it is not moved to the front.
        if (transformations.Any(t => t.TransformType == headerType))
        {
            return;
        }

        // The header takes the place of the first step, and every existing step moves one place
        // down, whether the steps count from 0 or from 1.
        var headerSortOrder = transformations.Count == 0 ? 1 : transformations.Min(t => t.SortOrder);
        foreach (var transformation in transformations)
        {
            transformation.SortOrder++;
        }

        DatabaseContext.DataSetTransformations.Add(new DataSetTransformation
        {
            EtlTableId = dataSet.Id,
            OwnerId = userId ?? dataSet.OwnerId,
            SortOrder = headerSortOrder,
            HasError = false,
            TransformType = headerType,
            TimeStamp = DateTime.UtcNow,
            TransformationTyped = new Database.Models.TransformParameters()
        });
        // The shifted SortOrder values and the new header are saved together, along with any other
        // changes pending on the shared context.
        await DatabaseContext.SaveChangesAsync(cToken);
    }

    private Task ProceedIncrementalEtlTransferAsync(IIncrementalContext context,
        IncrementalLoadContext incLoadingContext, IEtlReloadingLogger etlLogger,
        IPublisher eventsPublisher, CancellationToken cToken)
    {
        // Source, target and loader are built fresh for each run on the shared context; the target
        // gets the publisher, so its events reach the same shadow subscribers.
        var incSource = new IncrementalSource(DatabaseContext, _dataHandlersService);
        IIncrementalTarget incTarget = new IncrementalTarget(DatabaseContext, _dataHandlersService, incLoadingContext,
            eventsPublisher);
        IIncrementalLoader incLoader = new IncrementalLoader(incSource, incTarget, DatabaseContext, etlLogger,
            new IncrementalFieldValidator());
        return incLoader.StartIncrementalTransferAsync(context, cToken);
    }

    private async Task HandleTransferAsync(EtlTable etlTable, DataTransferJobInfo currentDataTransferJobInfo,
        IPublisher eventsPublisher, IEtlReloadingLogger etlLogger, string userId, string dwhName,
        Func<Task> transferFunc, bool updateMetaInformation,
        CancellationToken cToken = default)
    {
        try
        {
            cToken.ThrowIfCancellationRequested();
            await transferFunc();
            // Status and end time are set on the tracked job entity and are persisted by the
            // SaveChangesAsync in the finally block.
            currentDataTransferJobInfo.Status = DataTransferJobStatus.Finished;
            currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;

            if (updateMetaInformation)
            {
                // A metadata failure reported by the result is only logged and leaves the status
                // Finished; a thrown exception here falls into the general catch and becomes
                // Crashed.
                var metaInfoResult = await _dataSetMetaInformation.SaveMetaInformationAsync(etlTable.Id, cToken);
                if (!metaInfoResult.IsSuccess)
                {
                    _logger.LogError(metaInfoResult.Exception, "Failed to save metadata for ETL table {EtlTableId}. Status: {Status}",
                        etlTable.Id, metaInfoResult.Status);
                }
            }
        }
        catch (DatabaseNotExistException e)
        {
            // The specific exception types must stay above the general catch, because each maps to
            // its own status. Missing databases and parent datasets become Failed, SQL load
            // failures become Failed too, and anything else becomes Crashed.
            await CatchTransferExceptionAsync(currentDataTransferJobInfo, etlTable, DataTransferJobStatus.Failed, e,
                etlLogger, eventsPublisher, dwhName, null, cToken);
            // Logging follows the job record update, so the status is already set even if logging
            // fails.
            _logger.LogError(e, "Error while Load Data (Database not exists)");
        }
        catch (SqlLoadException e)
        {
            await CatchTransferExceptionAsync(currentDataTransferJobInfo, etlTable, DataTransferJobStatus.Failed, e,
                etlLogger, eventsPublisher, dwhName, null, cToken);
            _logger.LogError(e, "Error while Load Data");
        }
        catch (SubDatasetParentNotExistsException e)
        {
            // The fixed message replaces the exception text in the job comment.
            await CatchTransferExceptionAsync(currentDataTransferJobInfo, etlTable, DataTransferJobStatus.Failed, e,
                etlLogger, eventsPublisher, dwhName, "The parent dataset does not exist.", cToken);
            _logger.LogError(e, "Error while Load Data");
        }
        catch (Exception e)
        {
            // OperationCanceledException has no catch of its own, so it lands here.
            await CatchTransferExceptionAsync(currentDataTransferJobInfo, etlTable, DataTransferJobStatus.Crashed, e,
                etlLogger, eventsPublisher, dwhName, null, cToken);
            _logger.LogError(e, "An error occurred while executing method: {MethodName}", nameof(HandleTransferAsync));
            // Cancellation is recorded as Crashed and then rethrown. Every other failure is
            // swallowed here, so the Hangfire job itself ends as succeeded.
            if (e is OperationCanceledException)
            {
                throw;
            }
        }
        finally
        {
            // The finally block also runs when cancellation is rethrown. On a failure, this is the
            // second scheduling call, after CatchTransferExceptionAsync.
            etlTable.DateModified = DateTime.UtcNow;
            await _jobsInfosService.ScheduleNextEtlTransferAsync(etlTable, userId, cToken);
            // This save persists the Finished status on success and the DateModified change on
            // every path.
            await DatabaseContext.SaveChangesAsync(cToken);
            // The finish event follows the error event on failure, so listeners always see
            // Completed last.
            await eventsPublisher.NotifySubscribersAsync(
                new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.Completed), cToken);
        }
    }

    private async Task CatchTransferExceptionAsync(DataTransferJobInfo currentDataTransferJobInfo, EtlTable etlTable,
        DataTransferJobStatus status, Exception exception,
        IEtlReloadingLogger etlLogger, IPublisher eventsPublisher, string dwhName, string? message = null,
        CancellationToken cToken = default)
    {
        currentDataTransferJobInfo.Status = status;
        currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
        // An explicit message takes precedence over the exception text.
        currentDataTransferJobInfo.Comment = message ?? exception.Message;
        // Only an IncrementalLoadingParametersException carrying an ActionTypeDataTransfer
        // supplies its own code. Every other failure, incremental ones included, is logged as
        // EndError.
        var errorCode = exception is IncrementalLoadingParametersException { ErrorContext: ActionTypeDataTransfer code }
            ? code
            : ActionTypeDataTransfer.EndError;
        // The full exception, stack trace included, goes into the reload log text.
        etlLogger.AddLog(errorCode, $"Uploading ended with error to {dwhName}. Error {exception}");
        // The job's own UserId is used here, or an empty string when it is null.
        await _jobsInfosService.ScheduleNextEtlTransferAsync(etlTable, currentDataTransferJobInfo.UserId ?? string.Empty, cToken);
        // The Error event precedes the Completed event sent from the finally block of
        // HandleTransferAsync.
        await eventsPublisher.NotifySubscribersAsync(
            new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.Error), cToken);
        // This save lets the failure status persist even if a later step in the finally block
        // throws.
        await DatabaseContext.SaveChangesAsync(cToken);
    }
}
