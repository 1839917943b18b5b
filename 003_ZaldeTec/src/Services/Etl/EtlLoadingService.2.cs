/*
 * Runs reloads of a data set into the warehouse and prunes the records kept about those reloads. A
 * full reload starts at StartEtlTransferAsync: it loads the EtlTable, may stage the source into a
 * temp table, and opens a DataTransferJobInfo record. It then validates the parameters, lets the
 * warehouse handler fill the data set and stamps the record with its end state.
 * StartIncrementalEtlTransferAsync does the same bookkeeping around an IncrementalLoader. Both
 * reload paths send StartLoading and then HandlingSucceed or HandlingFailed to a publisher
 * carrying two shadow-table subscribers, and they rethrow after saving a Crashed status. Every
 * step shares the one DatabaseContext, which is also handed to the base class and the subscribers.
 */
using Cronos;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions.IncrementalLoading;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.Validation;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.IncrementalLoad.Extensions.Incremental;
using ZaldeTec.DataHandlers.IncrementalLoad.Implementation;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.Validation;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.IncrementalLoading;
using ZaldeTec.Exceptions.Validators.ETL;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Services.Common;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.MetaInformation.Implementation;
using ZaldeTec.Shared.Extensions;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl;

public sealed class EtlLoadingService : DataSetLoadChecker, IEtlLoadingService
{
    /// <summary>
    /// The same context instance goes to the base class, the subscribers and the incremental source
    /// and target, so they all share one change tracker and one SaveChanges.
    /// </summary>
    public ZaldeTecDatabaseContext DatabaseContext { get; set; }
    private readonly IDataHandlersService _dataHandlersService;
    private readonly DatabaseSettings _databaseSettings;
    private readonly ILogger<EtlLoadingService> _logger;
    private readonly IDataTransferJobsInfosService _jobsInfosService;
    private readonly IPublisherFactory _publisherFactory;
    private readonly IEtlReloadingLoggerFactory _etlReloadingLoggerFactory;
    private readonly IResourceMediator _resourceMediator;
    private readonly DwhDataSetMetaInformationService _dataSetMetaInformation;
    private readonly ISettingsService _settingsService;
    private readonly IUsersService _usersService;

    public EtlLoadingService(ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService, IOptions<DatabaseSettings> databaseSettings,
                               ILogger<EtlLoadingService> logger, IDataTransferJobsInfosService jobsInfosService, IPublisherFactory publisherFactory,
                               IEtlReloadingLoggerFactory etlReloadingLoggerFactory, IResourceMediator resourceMediator, DwhDataSetMetaInformationService dataSetMetaInformation,
                               ISettingsService settingsService, IUsersService usersService) : base(dbContext)
    {
        DatabaseContext = dbContext;
        _dataHandlersService = dataHandlersService;
        // The options value is read once here; the incremental path takes the destination schema
        // name from it.
        _databaseSettings = databaseSettings.Value;
        _logger = logger;
        _jobsInfosService = jobsInfosService;
        _publisherFactory = publisherFactory;
        _etlReloadingLoggerFactory = etlReloadingLoggerFactory;
        _resourceMediator = resourceMediator;
        _dataSetMetaInformation = dataSetMetaInformation;
        _settingsService = settingsService;
        _usersService = usersService;
    }

    /// <summary>
    /// Hangfire makes no retries, and a job that throws is moved to the deleted state rather than
    /// kept as failed.
    /// </summary>
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public async Task StartEtlTransferAsync(int etlTableId, string userId, bool startFromCrone = false, bool etl = false, CancellationToken cToken = default)
    {
        EtlTable etlTable = await DatabaseContext.EtlTables.FirstOrDefaultAsync(x => x.Id == etlTableId, cToken);
        // A missing table removes its recurring job under this key, so the scheduler stops firing
        // for a deleted table; the call then ends without error.
        if (etlTable is null)
        {
            RecurringJob.RemoveIfExists($"etl_loader_dataSet_{etlTableId}");
            return;
        }
        int dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);
        // The data source is loaded with its Parameters because LoadDataIntoTempTableAsync reads
        // the IsShared parameter from it.
        etlTable.DataSource = await DatabaseContext.DataSources.Include(x => x.Parameters).FirstAsync(x => x.Id == dataSourceId, cToken);
        await StartEtlTransferInternalAsync(etlTable, userId, startFromCrone, etl, cToken);
    }

    private async Task StartEtlTransferInternalAsync(EtlTable etlTable, string userId, bool startFromCrone = false, bool etl = false, CancellationToken cToken = default)
    {
        #region Load source to temp table

        IDataSource dataSourceHandler = _dataHandlersService.GetDataSourceHandler(etlTable.DataSource, true);
        IStorable dataWarehouse = _dataHandlersService.GetDefaultStorableHandler();
        // One transfer id ties together the temp-table staging, the job record, the reload logger
        // and the final load into the data set.
        Guid transferId = Guid.NewGuid();
        await LoadDataIntoTempTableAsync(etlTable, dataSourceHandler, dataWarehouse, transferId, userId, startFromCrone, cToken);

        #endregion Load source to temp table

        #region Mongoose

        // The DataSet is looked up by the EtlTable's id, so both entities are expected to share
        // the same row id.
        DataSet dataSet = await DatabaseContext.DataSets
                                 .Include(x => x.Parameters)
                                 .Include(x => x.DataSource)
                                 .FirstAsync(x => x.Id == etlTable.Id, cToken);
        if (dataSet == null)
        {
            throw new ArgumentNullException(nameof(dataSet),
                $"Набор данных не был найден. Возможно, был не корректно создан или произошла ошибка.");
        }

        string transferIdString = transferId.ToString();
        // This record is the one later moved to ValidateParamError, Crashed or Finished; it is
        // created through the manual-start call whatever the value of startFromCrone.
        DataTransferJobInfo currentDataTransferJobInfo =
            await _jobsInfosService.SetStartManuallyEtlTransferAsync(dataSet, transferIdString, userId, cToken);
        IEtlReloadingLogger etlLogger = _etlReloadingLoggerFactory.CreateLogger(transferIdString, userId, dataSet.Id);

        #endregion Mongoose

        #region Validation

        // All returns true on an empty collection, so a data set with zero parameters also ends
        // here with ValidateParamError.
        if (dataSet.Parameters.All(c => c.Value == null))
        {
            currentDataTransferJobInfo.Status = DataTransferJobStatus.ValidateParamError;
            DatabaseContext.DataTransferJobInfos.Update(currentDataTransferJobInfo);
            await DatabaseContext.SaveChangesAsync(cToken);


            etlLogger.AddLog(ActionTypeDataTransfer.RunError, "Ошибка! Параметры не установлены.");
            return;
        }

        var etlTableValidator = new EtlTableValidator();
        EtlTabelValidationContext validationContext = new EtlTabelValidationContext
        {
            Parameters = dataSet.Parameters.ToList(),
            ShouldValidateStructureChange = true,
            DataWarehouse = dataWarehouse
        };
        bool isValid = etlTableValidator.IsValid(validationContext);
        if (isValid == false)
        {
            // Both validation exits return normally after saving the status, so Hangfire treats
            // the job as completed; the reason is left only in the reload log.
            currentDataTransferJobInfo.Status = DataTransferJobStatus.Crashed;
            DatabaseContext.DataTransferJobInfos.Update(currentDataTransferJobInfo);
            await DatabaseContext.SaveChangesAsync(cToken);

            etlLogger.AddLog(ActionTypeDataTransfer.RunError, string.Join(", ", etlTableValidator.ErrorMessages));
            return;
        }

        #endregion

        #region Inserting data to dataSet from loaded source

        // The publisher, its subscribers and the mediator call all run before the try block, so an
        // exception thrown there propagates without the Crashed update below.
        IPublisher eventsPublisher = _publisherFactory.CreatePublisher();
        var storableHandler = _dataHandlersService.GetDefaultStorableHandler();
        eventsPublisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(DatabaseContext, storableHandler, _logger));
        eventsPublisher.AddSubscriber(new ShadowTablesCleanerSubscriber(DatabaseContext, storableHandler, _logger));
        await eventsPublisher.NotifySubscribersAsync(
            new DataSetLoadingMessage(dataSet.InternalId!, DataSetLoadingEventStage.StartLoading), cToken);

        await _resourceMediator.PublishAsync(ResourceMediatorResources.OnStartReload,
            new OnStartReloadResourceMediatorContext { DataSet = dataSet, DataStorableHandler = storableHandler, UserId = userId, TransferId = transferIdString }, cToken);

        try
        {
            // The ordered transformation ids and the QueryString parameter value are captured so
            // the job record stores what this load ran with; loadingQuery is null when that
            // parameter is absent.
            var loadingTransformations = await DatabaseContext.DataSetTransformations
                .Where(t => t.EtlTableId == dataSet.Id)
                .OrderBy(t => t.SortOrder)
                .Select(t => t.Id)
                .ToListAsync(cToken);
            var loadingQuery = dataSet.Parameters.FirstOrDefault(p => p.Name == "QueryString")?.Value;
            
            await dataWarehouse.LoadDataIntoDataSetAsync(transferId, dataSet, dataSourceHandler, etlLogger, cToken);

            // One SaveChangesAsync persists both the Finished record and the data set's
            // DateModified, and subscribers are told of success only after that save.
            currentDataTransferJobInfo.Status = DataTransferJobStatus.Finished;
            currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
            currentDataTransferJobInfo.Transformations = loadingTransformations;
            currentDataTransferJobInfo.DatasetQuery = loadingQuery;
            DatabaseContext.DataTransferJobInfos.Update(currentDataTransferJobInfo);

            dataSet.DateModified = DateTime.UtcNow;
            await DatabaseContext.SaveChangesAsync(cToken);
            await eventsPublisher.NotifySubscribersAsync(
                new DataSetLoadingMessage(dataSet.InternalId!, DataSetLoadingEventStage.HandlingSucceed), cToken);
        }
        catch (Exception e)
        {
            // The catch saves Crashed with the exception message, logs the full exception and
            // notifies HandlingFailed. It then rethrows, and because the attribute above allows no
            // attempts, the job is not retried.
            currentDataTransferJobInfo.Status = DataTransferJobStatus.Crashed;
            currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
            currentDataTransferJobInfo.Comment = e.Message;
            DatabaseContext.DataTransferJobInfos.Update(currentDataTransferJobInfo);
            await DatabaseContext.SaveChangesAsync(cToken);

            etlLogger.AddLog(ActionTypeDataTransfer.EndError, $"Uploading ended with error {e}");
            await eventsPublisher.NotifySubscribersAsync(
                new DataSetLoadingMessage(dataSet.InternalId!, DataSetLoadingEventStage.HandlingFailed), cToken);
            throw;
        }

        #endregion
    }


    /// <summary>
    /// Staging happens when the IsShared parameter equals "True" or the category is File or
    /// SharedFile; the != is an ordinal string comparison, so a value of "true" does not count.
    /// Example: IsShared "True" on any category is staged; IsShared "False" on a File source is
    /// staged; no parameter on any other category returns without staging.
    /// </summary>
    private async Task LoadDataIntoTempTableAsync(EtlTable etlTable, IDataSource dataSourceHandler, IStorable dataWarehouse, Guid transferId, string userId, bool startFromCrone, CancellationToken cancellationToken)
    {
        if (etlTable.DataSource?.Parameters?.FirstOrDefault(x => x.Name.Equals(DataSourceKnownParameterTypes.IsShared, StringComparison.OrdinalIgnoreCase))?.Value != true.ToString()
            && dataSourceHandler.DataSourceCategory is not (DataSourceCategory.File or DataSourceCategory.SharedFile))
            return;

        await dataWarehouse.LoadDataIntoTempTableAsync(etlTable.DataSource, true, transferId, userId, etlTable, startFromCrone, cancellationToken);
    }

    /// <summary>
    /// Runs an incremental reload for context.SourceDataSetId, tracking it with a job record
    /// started either by cron or by hand.
    /// </summary>
    public async Task StartIncrementalEtlTransferAsync(IIncrementalContext context, bool startFromCrone, string userId, CancellationToken cToken = default)
    {
        DataSet? dataSet = await DatabaseContext.DataSets
            .Include(i => i.Parameters)
            .Include(i => i.DataSource)
            .FirstOrDefaultAsync(f => f.Id == context.SourceDataSetId, cToken);

        if (dataSet is null)
        {
            // As in the full reload, a data set that no longer exists has its recurring job
            // removed, and the method returns quietly.
            RecurringJob.RemoveIfExists($"etl_loader_dataSet_{context.SourceDataSetId}");
            return;
        }

        if (dataSet.IsDirect)
        {
            return; //Инкрементальная подгрузка не доступна для источников с прямым доступом.
        }

        IPublisher eventsPublisher = _publisherFactory.CreatePublisher();
        IStorable storableHandler = _dataHandlersService.GetDefaultStorableHandler();
        eventsPublisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(DatabaseContext, storableHandler, _logger));
        eventsPublisher.AddSubscriber(new ShadowTablesCleanerSubscriber(DatabaseContext, storableHandler, _logger));
        // Unlike the full reload, these messages carry dataSet.Id rather than InternalId.
        await eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(dataSet.Id, DataSetLoadingEventStage.StartLoading), cToken);

        CronExpression cronExpression = null;

        if (startFromCrone == true)
        {
            // FirstAsync throws when no enabled scheduler exists, which happens before any job
            // record is created, so such a failure leaves no record.
            EtlTableLoadScheduler dataSetLoadScheduler = await DatabaseContext.DataSetLoadSchedulers
                .Where(ds => ds.EtlTableId == context.SourceDataSetId && ds.IsEnabled == true)
                .FirstAsync(cToken);

            cronExpression = CronExpression.Parse(dataSetLoadScheduler.CronExpression);
        }

        // Cron runs are attributed to a fixed user id instead of the caller's; the context's
        // TransferId string is later parsed as a Guid, so it must be in Guid format.
        var incLoadingContext = new IncrementalLoadContext
        {
            UserId = startFromCrone ? "ZALDETEC" : userId,
            DatasetDestinationSchemaName = _databaseSettings.DataWarehouse.Sources.All.SchemaName
        };
        incLoadingContext.CurrentTransferInfo = startFromCrone 
            ? await _jobsInfosService.SetStartDataTransferDueToCroneAsync(dataSet, incLoadingContext.TransferId,  cronExpression!, cToken) 
            : await _jobsInfosService.SetStartManuallyEtlTransferAsync(dataSet, incLoadingContext.TransferId, incLoadingContext.UserId, cToken);

        IIncrementalSource incSource = new IncrementalSource(DatabaseContext, _dataHandlersService);
        // Only the target gets the load context and the publisher, so it can see the current job
        // record and raise events.
        IIncrementalTarget incTarget = new IncrementalTarget(DatabaseContext, _dataHandlersService, incLoadingContext, eventsPublisher);

        var creationArgs = new EtlLoggerCreationArgs(Guid.Parse(incLoadingContext.TransferId), incLoadingContext.UserId, context.SourceDataSetId);
        using IEtlReloadingLogger etlLogger = _etlReloadingLoggerFactory.CreateLogger(creationArgs);
        
        // Zero means no job record was returned; it selects the record that the catch and the
        // success branch reload.
        var lastReloadId = incLoadingContext.CurrentTransferInfo?.Id ?? 0;

        var loadingTransformations = await DatabaseContext.DataSetTransformations
            .Where(t => t.EtlTableId == dataSet.Id)
            .OrderBy(t => t.SortOrder)
            .Select(t => t.Id)
            .ToListAsync(cToken);
        var loadingQuery = dataSet.Parameters.FirstOrDefault(p => p.Name == "QueryString")?.Value;

        try
        {
            // A new loader is built for each run, taking the source, the target, the context, the
            // logger and a field validator.
            await new IncrementalLoader(incSource, incTarget, DatabaseContext, etlLogger, new IncrementalFieldValidator())
                .StartIncrementalTransferAsync(context, cToken);
        }
        catch (Exception ex)
        {
            // The record is read again by id, so whatever the loader did to the tracked entity is
            // seen before it is marked failed.
            DataTransferJobInfo? lastReload = await DatabaseContext.DataTransferJobInfos
                .Where(dt => dt.Id == lastReloadId)
                .Include(i => i.EtlTable)
                .FirstOrDefaultAsync(cToken);

            // A DatabaseNotExistException is recorded as ParentDatasetNotExists; every other
            // exception is recorded as Crashed.
            lastReload.Status = ex is DatabaseNotExistException ? DataTransferJobStatus.ParentDatasetNotExists : DataTransferJobStatus.Crashed;
            lastReload.DateEnd = DateTime.UtcNow;
            lastReload.Comment = ex.Message;
            lastReload.Transformations = loadingTransformations;
            lastReload.DatasetQuery = loadingQuery;
            DatabaseContext.DataTransferJobInfos.Update(lastReload);
            await DatabaseContext.SaveChangesAsync(cToken);

            // The final log entry uses EndError unless the exception is an
            // IncrementalLoadingParametersException whose ErrorContext is an
            // ActionTypeDataTransfer; then that value is logged instead.
            var actionTypeEnd = ActionTypeDataTransfer.EndError;

            if (ex is IncrementalLoadingParametersException innerEx)
            {
                if (innerEx.ErrorContext is ActionTypeDataTransfer errorContext)
                    actionTypeEnd = errorContext;
            }

            incLoadingContext.CurrentTransferInfo = lastReload;
            etlLogger.AddLog(actionTypeEnd, $"Uploading ended with error {ex}");
            await eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(dataSet.Id, DataSetLoadingEventStage.HandlingFailed), cToken);
            throw;
        }

        // On success the record is fetched again and marked Finished with an end time; when
        // lastReloadId is 0 the status and end date are left untouched here.
        if (lastReloadId != 0)
        {
            incLoadingContext.CurrentTransferInfo = await DatabaseContext.DataTransferJobInfos
              .FirstOrDefaultAsync(dt => dt.Id == lastReloadId, cToken);
            incLoadingContext.CurrentTransferInfo.Status = DataTransferJobStatus.Finished;
            incLoadingContext.CurrentTransferInfo.DateEnd = DateTime.UtcNow;
        }

        incLoadingContext.CurrentTransferInfo.Transformations = loadingTransformations;
        incLoadingContext.CurrentTransferInfo.DatasetQuery = loadingQuery;
        DatabaseContext.DataTransferJobInfos.Update(incLoadingContext.CurrentTransferInfo);

        // The record and DateModified are saved together before HandlingSucceed goes out, as in
        // the full reload.
        dataSet.DateModified = DateTime.UtcNow;
        await DatabaseContext.SaveChangesAsync(cToken);
        await eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(dataSet.Id, DataSetLoadingEventStage.HandlingSucceed), cToken);
    }

    /// <summary>
    /// Deletes reload-job records older than the configured lifetime, but always keeps the newest
    /// five per table and a running record of any enabled scheduled table.
    /// </summary>
    public async Task ClearDataTransferJobInfoAsync(CancellationToken cToken = default)
    {
        var daysAmount = _settingsService.GetSettingsByGroup<SecuritylogsSettings>().SecurityLogsLifetime.GetValue<int>();
        // The lifetime in days comes from the security-logs settings group; zero or a negative
        // value turns cleanup off.
        if (daysAmount <= 0)
            return;

        // Cutoff example: with 30 days, any record that ended, or started and never ended, more
        // than 30 days before now is a candidate.
        var comparedTime = DateTime.UtcNow.AddDays(-daysAmount);
        // For each EtlTableId, the five records with the latest DateEnd are kept; this dictionary
        // of lists is the keep list.
        var savedRecordsDict = await DatabaseContext.DataTransferJobInfos.GroupBy(x => x.EtlTableId).Select(x => new { Key = x.Key, Infos = x.OrderByDescending(y => y.DateEnd).Take(5).ToList() }).ToDictionaryAsync(p => p.Key, p => p.Infos, cToken);
        var scheduledEtlTableIds = await DatabaseContext.DataSetLoadSchedulers
                                                   .AsNoTracking()
                                                   .Where(sch => savedRecordsDict.Keys.Contains(sch.EtlTableId))
                                                   .Select(sch => new { sch.EtlTableId, sch.IsEnabled })
                                                   .ToListAsync(cToken);
        foreach (var item in savedRecordsDict)
        {
            // A table whose enabled scheduler is set but whose kept five hold no in-progress
            // record gets its newest in-progress record, by DateStart, added to the keep list.
            // That stops a running scheduled load's record from being deleted.
            if (item.Value.All(r => r.Status != DataTransferJobStatus.ExecutionProgress) && scheduledEtlTableIds.Any(sch => sch.EtlTableId == item.Key && sch.IsEnabled))
            {
                var jobInfo = await DatabaseContext.DataTransferJobInfos
                    .OrderByDescending(j => j.DateStart)
                    .FirstOrDefaultAsync(j => j.EtlTableId == item.Key && j.Status == DataTransferJobStatus.ExecutionProgress, cToken);

                if (jobInfo != null)
                {
                    item.Value.Add(jobInfo);
                }
            }
        }
        var savedRecordsIds = savedRecordsDict.SelectMany(x => x.Value.Select(y => y.Id)).ToArray();

        // ExecuteDeleteAsync runs one set-based DELETE in the database, outside the change
        // tracker. Example: a table with 8 records all past the cutoff and none in progress loses
        // 3 and keeps its newest 5.
        int deletedCount = await DatabaseContext.DataTransferJobInfos
            .Where(x => (x.DateEnd == null ? x.DateStart < comparedTime : x.DateEnd < comparedTime) && !savedRecordsIds.Contains(x.Id))
            .ExecuteDeleteAsync(cToken);

        // The count logged is the number of rows the DELETE statement reported as removed.
        _logger.LogInformation("Удалено записей в журналах перегрузки наборов {deletedCount}", deletedCount);
    }
}
