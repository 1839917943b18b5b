/*
 * Deletes, edits and reports on data sets stored through Entity Framework, and queues Hangfire
 * transfer jobs for ETL tables. The public delete methods load a data set with its fields and
 * transfer-job records, check delete access, then hand off to DeleteDataSetNoAccessCheckAsync.
 * That method drops the DWH table for destination tables, removes the rows, writes an audit note
 * and records the removed job ids in Hangfire sets. ChangeDataSetAsync either rebuilds a data set
 * as a new entity through that same delete path or updates it in place; both routes call
 * UpdateDataSetFieldsAsync to reconcile field lists. The delete, change and field methods catch
 * exceptions, log them and return an error OperationResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Npgsql;
using ClickHouse.Client.ADO;
using ZaldeTec.Clickhouse;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.DictionariesDTOs;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Serialization;
using ZaldeTec.Models.Serialization.DataSources;
using ZaldeTec.Models.View;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Entity;
using ZaldeTec.ViewModels.Upload;
using ZaldeTec.ViewModels.Users;
using ApiException = ZALDETEC.Clickhouse.ApiException;
using DataSetField = ZaldeTec.Models.DataSetField;
using ExternalDataType = ZaldeTec.External.Contracts.DataType;
using DataSetParameter = ZaldeTec.Models.DataSetParameter;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using DataSet = ZaldeTec.Database.Entities.DataSet;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services
{
    public sealed partial class DataSetsService : IDataSetsService
    {
        /// <summary>
        /// Deletes a single data set after checking delete access. It loads the row with its fields
        /// and transfer-job records, including their logs, so that the shared delete routine can
        /// walk DataTransferJobInfos. It returns NotFound when the id matches nothing, AccessDenied
        /// when the check fails, and otherwise whatever DeleteDataSetNoAccessCheckAsync returns.
        /// </summary>
        public async Task<IOperationResult> DeleteDataSetAsync(int datasetId, 
            bool needAudit = true, CancellationToken cToken = default)
        {
            // Any exception from loading, the access check or the delete is logged with the data
            // set id and turned into an error result, so callers never see it thrown.
            try
            {
                // Get From DB
                var dataSetList = await _db.DataSets
                    .Include(s => s.Fields)
                    .Include(s => s.DataTransferJobInfos)
                        .ThenInclude(d => d.DataTransferLogs)
                    .Where(ds => ds.Id == datasetId)
                    .ToListAsync(cancellationToken: cToken);
                
                // The query filters on the primary key, so the list holds either no rows or
                // exactly one.
                if (dataSetList.Count == 0)
                {
                    return OperationResult.NotFound(_localizer["DataSetIsNotFound"].ToString());
                }

                // The loaded entity is passed on as is, so the includes above decide which
                // navigation properties the delete routine can rely on.
                var dataSet = dataSetList[0];
                
                // Check access
                var existAccess = await _accessCheckerFacade.CheckAccessResourceAsync(dataSet, AllowOperationType.Delete,
                    cancellationToken: cToken);
                // Access is checked before anything is dropped or removed; a denied check leaves
                // the DWH table and all database rows untouched.
                if (!existAccess)
                {
                    return OperationResult.AccessDenied();
                } 
                
                // удалить таблицу
                return await DeleteDataSetNoAccessCheckAsync(dataSet, needAudit, cToken);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occured while deleting DataSet {datasetId}", datasetId);
                return OperationResult.Error(e);
            }
        }

        /// <summary>
        /// Performs the actual deletion with no permission check, so callers must have checked
        /// access already. The public delete methods call it after a check, and ChangeDataSetAsync
        /// calls it when a data set has to be rebuilt. Work order: drop the DWH table if
        /// applicable, mark the job records and the data set as removed, optionally add an audit
        /// note, save once, then publish the removed job ids to Hangfire.
        /// </summary>
        private async Task<IOperationResult> DeleteDataSetNoAccessCheckAsync(DataSet targetDataSet,
            bool needAudit = true, CancellationToken cToken = default)
        {
            // Failures here are caught and returned as error results, so a caller such as
            // BulkDeleteDataSetsAsync keeps running after one data set fails.
            try
            {
                // удаление таблицы из DWH
                if (targetDataSet.Type == EtlTableType.DestinationTable)
                {
                    // Only destination tables have a physical DWH table. If the DWH for the
                    // current profile cannot be resolved, a warning is logged and deletion of the
                    // database rows still goes ahead, so the DWH table can outlive its record.
                    var existDwhTableResult = await _referenceService.TryGetDestinationDwhForCurrentProfileAsync(cToken);
                    if (!existDwhTableResult.Ok || existDwhTableResult.Data == null)
                    {
                        _logger.LogWarning("Ошибка при получении доступа к DWH: {Message} . Датасет не может быть удален с транспорта в DWH.", existDwhTableResult.Message);
                    }
                    else
                    {
                        // Existence is checked first so that a table already missing in the DWH
                        // does not make DropTableAsync fail and abort the delete.
                        var dwhTableExist = await _dwhDataService.IsDwhTableExistsAsync(targetDataSet.Name, cToken);
                        if (dwhTableExist)
                        {
                            await _dwhDataService.DropTableAsync(targetDataSet.Name, cToken);
                        }
                    }
                }
                
                // Job ids are copied into this list before the entities are removed, because they
                // are needed for the Hangfire notification after SaveChangesAsync.
                var jobs = new List<int>();
                
                // DataTransferJobInfos must be loaded; DeleteDataSetAsync and
                // BulkDeleteDataSetsAsync both Include it before calling here.
                foreach (var djInfo in targetDataSet.DataTransferJobInfos!)
                {
                    jobs.Add(djInfo.Id);
                    // Each transfer-job record is marked for removal alongside the data set.
                    // Nothing reaches the database until the single SaveChangesAsync call below.
                    _db.Remove(djInfo);
                }
                
                // The data set itself is only marked as deleted here. Its fields and other
                // dependants are handled by whatever delete behaviour the model configures.
                _db.Remove(targetDataSet);

                // запись аудита
                if (needAudit)
                {
                    // Builds the audit note from the type, id, name, last sync start and data
                    // source name. For example, a destination table 7 named sales would start
                    // "DestinationTable: [7]sales".
                    var note = $"{targetDataSet.Type}: [{targetDataSet.Id}]{targetDataSet.Name}" +
                               $" (дата синхронизации {targetDataSet.LastSyncStart:yyyy-MM-dd HH:mm:ss}), " +
                               $"datasource: {targetDataSet.DataSource!.Name}";
                    await _auditService.AddAuditAsync(note, targetDataSet.Id, targetDataSet.Name, targetDataSet.Type.ToString(), cancellationToken: cToken);
                }

                // Commits every removal queued above in one SaveChanges call.
                await _db.SaveChangesAsync(cancellationToken: cToken);

                // When no Hangfire storage is configured, the connection is null and the loop
                // below does nothing for each job.
                var hangFireConnection = JobStorage.Current?.GetConnection();

                foreach (var jobId in jobs)
                {
                    if (hangFireConnection == null)
                    {
                        continue;
                    }
                    
                    // Reads every registered Hangfire server name from the "servers" set and adds
                    // the deleted job id to a "deletedServer:<server>" set for each one. With two
                    // servers and jobs 3 and 5, both servers' sets receive "3" and "5".
                    foreach (var serverName in hangFireConnection.GetAllItemsFromSet("servers"))
                    {
                        hangFireConnection.AddToSet($"deletedServer:{serverName}", jobId.ToString());
                    }
                }

                // Success is returned only after the DWH drop, the database save and the Hangfire
                // writes have all finished without an exception.
                return OperationResult.Success();
            }
            catch (ApiException apiEx)
            {
                // -- code: 60, message: Table transport.******** does not exist. SQL: DROP TABLE transport.******** -- обработка в сервисе DwhDataService
                _logger.LogError(apiEx, "An error occured while deleting DataSets");
                // ApiException, the ClickHouse client error, gets its own catch but is handled the
                // same way as any other exception.
                return OperationResult.Error(apiEx);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occured while deleting DataSets");
                return OperationResult.Error(e);
            }
        }

        /// <summary>
        /// Получить список источников для замещения.
        /// </summary>
        /// <param name="appId">Id приложения на котором проверяется доступ.</param>
        /// <param name="user">Id пользователя, от имени которого запрошены источники.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns></returns>
        [Obsolete("Использовать ModelService.GetDataSetsForReplaceAsync. Удалить после замены внешнего API на POST model/[appId]/replaced-datasets/list.")]
        public async Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> GetReplaceDataSetsAsync(Guid appId, ClaimsPrincipal user, CancellationToken cancellationToken)
        {
            // Awaits a completed task only so the async method has an await; the method always
            // returns the error result below and reads none of its arguments.
            await Task.CompletedTask;
            return OperationResult.Error<DataBodyResponse<List<ReplaceDataSetResponse>>>("Данный метод сточас не работает в рамках активного проекта");
        }

        /// <summary>
        /// Запустить задачу по переносу данных для таблицы
        /// </summary>
        /// <param name="etlTable">Таблица для переноса</param>
        /// <param name="userId">Id создателя задачи на перенос данных</param>
        /// <param name="userName">Логин создателя задачи на перенос данных</param>
        /// <param name="forceTransferStart">Необходимо ли отменить текущии и поставить новую задачу в очередь</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <exception cref="InvalidOperationException">Передача данных уже выполняется</exception>
        /// <returns></returns>
        public async Task StartEtlTransferAsync(EtlTable etlTable, string userId, string userName, bool forceTransferStart, CancellationToken cancellationToken)
        {
            // This id is also the recurring-job id checked through _backgroundProcessing and
            // looked up among Hangfire recurring jobs. For table 42 it is "etl_loader_dataSet_42".
            var jobId = $"etl_loader_dataSet_{etlTable.Id}";

            // Asks Hangfire monitoring for every job in the Processing state, using int.MaxValue
            // as the count so none are paged out.
            var monitoringApi = JobStorage.Current.GetMonitoringApi();
            // Keeps only processing jobs whose method is named StartEtlTransferAsync and whose
            // first argument equals this table's id. That matches the jobs queued at the end of
            // this method, whose first argument is etlTable.Id.
            var processingJobs = monitoringApi.ProcessingJobs(0, int.MaxValue)
                .Where(j => j.Value.Job?.Method.Name == nameof(StartEtlTransferAsync)
                    && (int)j.Value.Job.Args[0] == etlTable.Id).ToList();
            
            // A transfer counts as running if the recurring job reports "Processing" or any
            // matching queued job is processing.
            if (_backgroundProcessing.GetJobState(jobId) == "Processing" || processingJobs.Any())
            {
                // With forceTransferStart, the running work is cancelled and a new job is still
                // queued below. Without it, the method throws.
                if (forceTransferStart)
                {
                    // The using declaration disposes the Hangfire connection when this block ends.
                    using var hfConnection = JobStorage.Current.GetConnection();
                    
                    // GetRecurringJobs may return null, which the null-conditional turns into a
                    // null recurringJob.
                    var recurringJob = hfConnection.GetRecurringJobs()?.Find(j => j.Id == jobId);
                    
                    // The last job spawned by the recurring job is deleted only when one exists; a
                    // recurring job that has never run has an empty LastJobId.
                    if (recurringJob != null && !string.IsNullOrEmpty(recurringJob.LastJobId))
                    {
                        _backgroundProcessing.Delete(recurringJob.LastJobId);
                    }
                    
                    // if for some reasone there are multiple processing jobs
                    // get all of them cancel them
                    foreach (var processingJob in processingJobs)
                    {
                        // The Hangfire job id is the dictionary key of each processing entry.
                        _backgroundProcessing.Delete(processingJob.Key);
                    }
                    
                    // get Job record with InProgress status and set it to be canceled by user status
                    var transferJobInfo = await _db.DataTransferJobInfos
                        .Where(i => i.EtlTableId == etlTable.Id && i.Status == DataTransferJobStatus.InProgress)
                        .OrderByDescending(i => i.DateStart)
                        .FirstOrDefaultAsync(cancellationToken: cancellationToken);
                    
                    // Only the most recent InProgress record by DateStart is marked as cancelled.
                    // Any older InProgress rows for the same table keep their status.
                    if (transferJobInfo != null)
                    {
                        // Marks the record as cancelled by the user and stamps its end time in
                        // UTC, so it no longer reads as in progress.
                        transferJobInfo.Status = DataTransferJobStatus.CanceledByUser;
                        transferJobInfo.DateEnd = DateTime.UtcNow;
                        transferJobInfo.Comment = $"Canceled by user '{userName}'";
                        
                        _db.Update(transferJobInfo);
                        await _db.SaveChangesAsync(cancellationToken);
                    }
                }
                else
                {
                    // Thrown when a transfer is already running and the caller did not ask to
                    // force a restart, as the doc comment states.
                    throw new InvalidOperationException();
                }
            }

            // Queues a background call to the StartEtlTransferAsync overload that takes the table
            // id rather than the entity, so the job carries only plain values.
            _backgroundProcessing.Enqueue(() => StartEtlTransferAsync(etlTable.Id, userId, false, true, cancellationToken));
        }
        
       /// <summary>
        /// Изменить таблицу для модели
        /// </summary>
        /// <param name="dataSetInput">Данные для обновления таблицы</param>
        /// <param name="id">id таблицы</param>
        /// <param name="user"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IOperationResult> ChangeDataSetAsync(ViewModels.DataSet.DataSetViewModel dataSetInput, int id,
            ClaimsPrincipal user, CancellationToken cancellationToken)
        {
            // Any exception, including cancellation raised by ThrowIfCancellationRequested, is
            // logged and returned as an error result.
            try
            {
                // The caller's client id becomes OwnerId on every new data set, application link
                // and transformation created below.
                var ownerId = user.ClientId();
                // The application ids in the input are the full desired set of links. Links to
                // applications missing from this list are removed in both branches below.
                var appIdList = dataSetInput.Applications!.Select(a => a.ApplicationId).ToList();
                
                // Loads the data set with its fields, its data source and that source's Removable
                // entries, and its model links with their applications; all of these are read
                // later in this method.
                var sourceDataSetList = await _db.DataSets
                    .Include(d => d.Fields)
                    .Include(d => d.DataSource)
                        .ThenInclude(d => d!.Removable)
                    .Include(d => d.ModelDataSets)
                        .ThenInclude(l => l.Application)
                    .Where(ds => ds.Id == id)
                    .ToListAsync(cancellationToken: cancellationToken);
                
                // The query filters on the primary key, so at most one row can come back.
                if (sourceDataSetList.Count == 0)
                {
                    return OperationResult.NotFound(_localizer["DataSetIsNotFound"].ToString());
                }
                
                var sourceDataSet = sourceDataSetList[0];
                
                //удаляем признак removable с источника данных
                if (dataSetInput.DataSourceId != sourceDataSet.DataSourceId)
                {
                    // When the data set moves to another data source, the old source's Removable
                    // entry for this data set is removed. It matches on EtlTableId equal to the
                    // data set id.
                    var removeItem = sourceDataSet.DataSource?.Removable.FirstOrDefault(item => item.EtlTableId == sourceDataSet.Id);
                    if (removeItem != null)
                    {
                        _db.DataSourceRemovables.Remove(removeItem);
                    }
                }

                // может быть изменен только datasource, остальное удаление и создание новой сущности DataSet
                var areDataSourcesDifferent = await _typedDataSourcesHelper.AreDataSourcesDifferent(
                    sourceDataSet.DataSource!.Type,
                    sourceDataSet.DataSource.Options!.SerializeFromJson<ExternalSystemDataSourceOptions>(),
                    (DataSourceType)dataSetInput.DataSourceType!,
                    dataSetInput.DataSourceOptions!.SerializeFromJson<ExternalSystemDataSourceOptions>());

                var oldDataSetName = sourceDataSet.Name;

                // The data set is rebuilt as a new entity when any of these hold: the data source
                // settings differ, the name changed, Parameters is null, any parameter value is
                // null, or the input has a parameter name not already on the data set. Example:
                // existing names {a, b} and input {a, c} gives Except = {c}, so the data set is
                // rebuilt. When DataSetParameters is null, the empty fallback makes any input name
                // count as new.
                if (areDataSourcesDifferent || sourceDataSet.Name != dataSetInput.Name ||
                    dataSetInput.Parameters == null || dataSetInput.Parameters.Any(f => f.Value == null) ||
                    dataSetInput.Parameters!.Select(p => p.Name)
                        .Except(sourceDataSet.DataSetParameters?.Select(p => p.Name) ??
                            new List<string?>()).Any())
                {
                    // The old data set is deleted with an audit note and without a second access
                    // check. If that fails, its result is returned before anything new is created.
                    var deleteResult = await DeleteDataSetNoAccessCheckAsync(sourceDataSet, true, cancellationToken);
                    if (!deleteResult.Ok)
                    {
                        return deleteResult;
                    }

                    await _db.SaveChangesAsync(cancellationToken);

                    // A DataSourceId of 0 is treated as "no existing source" and passed as null.
                    var dataSource = await _datasourcesService.UpdateExternalSourceAsync(
                        dataSetInput.DataSourceType,
                        dataSetInput.DataSourceOptions,
                        dataSetInput.DataSourceId == 0
                            ? null
                            : dataSetInput.DataSourceId);

                    // Cancellation is checked after the old data set is already deleted and before
                    // the new one is built, so a cancelled call can leave the data set deleted.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // The replacement is a new DataSet with no Id. Its database key is only
                    // assigned by the save below.
                    var newSourceDataSet = new DataSet()
                    {
                        Name = dataSetInput.Name,
                        DataSource = dataSource,
                        LingvoName = dataSetInput.LingvoName,
                        LogicalName = dataSetInput.LogicalName,
                        OwnerId = ownerId,
                        Source = dataSetInput.Source,
                        SaveProcedure = dataSetInput.SaveProcedure,
                        TransformFunction = dataSetInput.TransformFunction,
                        ExportProcedure = dataSetInput.ExportProcedure,
                        TimeStamp = DateTime.UtcNow
                    };

                    if (dataSetInput.Parameters != null)
                    {
                        // Every rebuilt data set gets a leading "source" parameter holding the
                        // data source type name, followed by the input parameters.
                        newSourceDataSet.DataSetParameters = new()
                        {
                            new DataSetParameter()
                            {
                                Name = "source",
                                Value = dataSource.Type.ToString()
                            }
                        };
                        
                        // Each input parameter Type is cast to IncomingDataType and converted; a
                        // null Type throws here and ends in the catch.
                        newSourceDataSet.DataSetParameters.AddRange(dataSetInput.Parameters.Select(p => new DataSetParameter()
                        {
                            Name = p.Name,
                            Value = p.Value,
                            Type = ((IncomingDataType)p.Type!).ToDataSetParameterDataType()
                        }));
                    }

                    // Each localization entry overrides the value of a parameter with the same
                    // name, or adds a new parameter with that name. A null Localizations
                    // dictionary is treated as empty.
                    foreach (var kvp in dataSetInput.Localizations ?? [])
                    {
                        var p = newSourceDataSet.DataSetParameters?.FirstOrDefault(f => f.Name == kvp.Key);
                        if (p != null)
                        {
                            p.Value = kvp.Value;
                        }
                        else
                        {
                            newSourceDataSet.DataSetParameters?.Add(new DataSetParameter()
                            {
                                Name = kvp.Key,
                                Value = kvp.Value
                            });
                        }

                        // Renames fields whose ColumnName equals the localization key, changing
                        // ColumnName to the localized value.
                        foreach (var f in newSourceDataSet.Fields.Where(f => f.ColumnName == kvp.Key))
                        {
                            f.ColumnName = kvp.Value;
                        }
                    }

                    newSourceDataSet.TransformationRaw = null;

                    // Copies every input field onto the new data set; a null Fields list throws
                    // here.
                    newSourceDataSet.Fields.AddRange(dataSetInput.Fields!.Select(w => new DataSetField()
                    {
                        DataSet = newSourceDataSet,
                        ColumnName = w.ColumnName,
                        ColumnAlias = w.ColumnAlias,
                        FieldType = w.FieldType,
                        DataType = w.DataType
                    }));

                    // Because the new entity has no key set, EF Core's Update starts tracking it
                    // as Added, so the save inserts it and generates its Id.
                    _db.DataSets.Update(newSourceDataSet);

                    await _db.SaveChangesAsync(cancellationToken);

                    // Update datasetId on cubeFields
                    var cubeFieldsLinkToDataSet = await _db.Models.Where(m => m.Id == id)
                        .SelectMany(m => m.CubeFields)
                        .ToListAsync(cancellationToken);

                    // Links cube fields that lack a data set to the new one. A field with neither
                    // DataSet nor DataSetId is attached through the navigation when its Name
                    // equals a field's ColumnAlias. Otherwise its Source JSON is read as
                    // QueryFieldData, and DataSetId is set when that ColumnName matches. Example:
                    // a cube field named "price" with no links is attached to a data set field
                    // aliased "price".
                    foreach (var dataSetField in newSourceDataSet.Fields)
                    {
                        foreach (var f in cubeFieldsLinkToDataSet.Where(f =>
                                     f.DataSetId is null || f.DataSet is null))
                        {
                            if (f.DataSet is null && f.DataSetId is null &&
                                f.Name != null && f.Name == dataSetField.ColumnAlias)
                            {
                                f.DataSet = newSourceDataSet;
                            }
                            else
                            {
                                // Source may be null or lack a column, giving a null column that
                                // matches no field's ColumnName unless that ColumnName is also
                                // null.
                                var column = f.Source?.DeserializeFromJson<QueryFieldData>()?.ColumnName;

                                if (f.DataSetId is null &&
                                    f.Name != null && column == dataSetField.ColumnName)
                                {
                                    f.DataSetId = newSourceDataSet.Id;
                                }
                            }
                        }
                    }

                    // Saves the cube-field links before the field reconciliation and
                    // transformations below.
                    await _db.SaveChangesAsync(cancellationToken);
                    
                    // Field reconciliation receives the old entity and the old name, so the
                    // duplicate-name check compares against the values before the edit.
                    var updateFieldsResult = await UpdateDataSetFieldsAsync(
                        sourceDataSet, dataSetInput, areDataSourcesDifferent, oldDataSetName, cancellationToken);

                    if (!updateFieldsResult.Ok)
                    {
                        return updateFieldsResult;
                    }
                    
                    if (dataSetInput.Transformations != null)
                    {
                        // Builds one transformation row per input transformation. Missing
                        // parameters default to an empty TransformParameters.
                        var  transformations = dataSetInput.Transformations
                            .Select(t => new DataSetTransformation()
                            {
                                DataSetId = id,
                                OwnerId = ownerId,
                                SortOrder = t.SortOrder,
                                HasError = t.HasError,
                                TransformType = t.TransformationType.ToString(),
                                TimeStamp = DateTime.UtcNow,
                                TransformationTyped = t.TransformationParams ?? new TransformParameters()
                            })
                            .ToList();

                        _db.DataSetTransformations.AddRange(transformations);

                        await _db.SaveChangesAsync(cancellationToken);
                    }
                    
                    // Links from the old data set to applications no longer requested are removed,
                    // and the transform functions of each of those applications are deleted.
                    var eliminatedLinks = sourceDataSet.ModelDataSets
                        .Where(l => !appIdList.Contains(l.ApplicationId)).ToList();

                    _db.ApplicationDataSets.RemoveRange(eliminatedLinks);

                    foreach (var application in eliminatedLinks.Select(l => l.Application))
                    {
                        _transformsService.DeleteApplicationFunctions(application, true);
                    }

                    // Every requested application is linked to the new data set id, which the
                    // earlier save assigned.
                    _db.ApplicationDataSets.AddRange(appIdList.Select(appId =>
                        new ApplicationDataSet()
                        {
                            ApplicationId = appId,
                            DataSetId = newSourceDataSet.Id,
                            OwnerId = ownerId
                        }));

                    await _db.SaveChangesAsync(cancellationToken);

                    // When localizations were sent, transform functions are regenerated for each
                    // application linked to either the old or the new data set. Union drops an
                    // application that appears in both lists.
                    if (dataSetInput.Localizations is not null)
                    {
                        var modelsForUpdate = sourceDataSet
                            .ModelDataSets
                            .Select(m => m.Application)
                            .Union(newSourceDataSet
                                .ModelDataSets
                                .Select(m => m.Application));
                        
                        foreach (var modelForUpdate in modelsForUpdate)
                        {
                            _transformsService.GenerateTransformFunctions(modelForUpdate);
                        }
                    }

                    await _db.SaveChangesAsync(cancellationToken);
                }
                else
                {
                    // The data source is updated in place; its return value is not used on this
                    // branch.
                    var dataSource = await _datasourcesService.UpdateExternalSourceAsync(
                        dataSetInput.DataSourceType,
                        dataSetInput.DataSourceOptions,
                        dataSetInput.DataSourceId == 0
                            ? null
                            : dataSetInput.DataSourceId);

                    // Compares current links with the requested ids. Example: linked {A, B} and
                    // requested {B, C} removes A here and adds C below.
                    var eliminatedLinks = sourceDataSet.ModelDataSets
                        .Where(l => !appIdList.Contains(l.ApplicationId))
                        .ToList();

                    if (eliminatedLinks.Count != 0)
                    {
                        _db.ApplicationDataSets.RemoveRange(eliminatedLinks);
                    }
                    
                    // Adds a link only for requested applications that have no link yet, so
                    // existing links are not duplicated.
                    var appRangeToAdd = appIdList.Where(appId =>
                            sourceDataSet.ModelDataSets.All(link => link.ApplicationId != appId))
                        .Select(appId =>
                            new ApplicationDataSet()
                            {
                                ApplicationId = appId,
                                DataSetId = sourceDataSet.Id,
                                OwnerId = ownerId
                            }).ToList();

                    if (appRangeToAdd.Count != 0)
                    {
                        _db.ApplicationDataSets.AddRange(appRangeToAdd);
                    }
                    
                    // Reconciles fields on the existing entity; see UpdateDataSetFieldsAsync for
                    // the rules.
                    var updateDataSetFieldsResult = 
                        await UpdateDataSetFieldsAsync(sourceDataSet, dataSetInput, 
                            areDataSourcesDifferent, oldDataSetName, cancellationToken);
                    
                    // И если передали описание по трансформациям
                    if (dataSetInput.Transformations != null)
                    {
                        // Удаляем предыдущие трансформации
                        var transforms = _db.Transformations.Where(t => t.DataSetId == sourceDataSet.Id);
                        // The transformation list is replaced as a whole: every existing row for
                        // this data set is removed and all input rows are added, so sending an
                        // empty list clears them.
                        _db.Transformations.RemoveRange(transforms);
                        
                        // И добавляем новые
                        _db.Transformations.AddRange(dataSetInput.Transformations
                            .Select(t => new DataSetTransformation()
                            {
                                DataSetId = sourceDataSet.Id,
                                OwnerId = ownerId,
                                SortOrder = t.SortOrder,
                                HasError = t.HasError,
                                TransformType = t.TransformationType.ToString(),
                                TimeStamp = DateTime.UtcNow,
                                TransformationTyped = t.TransformationParams ?? new TransformParameters()
                            }));
                    }

                    if (dataSetInput.Localizations is not null)
                    {
                        // Regenerates transform functions for applications already linked plus
                        // those newly added, when localizations were sent.
                        var modelsForUpdate = sourceDataSet
                            .ModelDataSets
                            .Select(m => m.Application)
                            .Union(appRangeToAdd.Select(r => r.Application));
                        foreach (var modelForUpdate in modelsForUpdate)
                        {
                            _transformsService.GenerateTransformFunctions(modelForUpdate!);
                        }
                    }

                    // The link, field and transformation changes on this branch are committed
                    // together by this one save.
                    await _db.SaveChangesAsync(cancellationToken);
                }

                // Both branches reach here only if no step returned early or threw.
                return OperationResult.Success();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occured while deleting DataSet {dataSetId}", id);
                return OperationResult.Error(e);
            }
        }
        
        /// <summary>
        /// Reconciles a data set's stored fields with the input field list. It does nothing and
        /// reports success unless NeedTestRequest is set. Changes are only tracked in the context
        /// and are saved by the caller's next SaveChangesAsync. Sheet-type sources
        /// (max_google_oauth, max_office365) match fields partly by ColumnName; other sources match
        /// by ColumnAlias.
        /// </summary>
        public async Task<IOperationResult> UpdateDataSetFieldsAsync(DataSet sourceDataSet,
            ViewModels.DataSet.DataSetViewModel dataSetInput, bool areDataSourcesDifferent, string oldDataSetName,
            CancellationToken cancellationToken = default)
        {
            // Exceptions, including those from the null-forgiving casts on DataSourceType and
            // Fields, are logged with the data set id and returned as an error result.
            try
            {
                if (dataSetInput.NeedTestRequest)
                {
                    // A DataSourceId of 0 is passed as null, as in ChangeDataSetAsync.
                    var dataSource = await _datasourcesService.UpdateExternalSourceAsync(
                        dataSetInput.DataSourceType,
                        dataSetInput.DataSourceOptions,
                        dataSetInput.DataSourceId == 0
                            ? null
                            : dataSetInput.DataSourceId);

                    // The name-uniqueness check runs only when the source, name, LingvoName or
                    // LogicalName changed. An unchanged data set is never reported as a duplicate
                    // of itself.
                    if ((areDataSourcesDifferent
                            || oldDataSetName != dataSetInput.Name
                            || sourceDataSet.LingvoName != dataSetInput.LingvoName
                            || sourceDataSet.LogicalName != dataSetInput.LogicalName)
                        && await TableNameExists(dataSource, dataSetInput))
                    {
                        // Reports a duplicate on the "name" key, with an empty string when the
                        // input name is null.
                        return OperationResult.DuplicateEntry("name", dataSetInput.Name ?? "");
                    }
                    

                    // 1. Список имен из модели
                    var dataSetInputNameList = dataSetInput.Fields!.Select(f => f.ColumnAlias).ToList();
                    
                    // 2. Список имен из существующей модели
                    var sourceFieldList = sourceDataSet.Fields.ToList();

                    // Если источник данных НЕ google sheets/ MS excel
                    if ((DataSourceType)dataSetInput.DataSourceType! != DataSourceType.max_google_oauth &&
                        (DataSourceType)dataSetInput.DataSourceType! != DataSourceType.max_office365)
                    {
                        // И если имена полей не совпадают
                        if (!dataSetInputNameList.TrueForAll(name => sourceFieldList.Exists(field => field.ColumnAlias == name)))
                        {
                            // For non-sheet sources, if any input alias is missing from the stored
                            // aliases, every stored field is dropped and the input list is
                            // recreated in full.
                            _db.DataSetFields.RemoveRange(sourceDataSet.Fields);

                            foreach (var field in dataSetInput.Fields!)
                            {
                                _db.DataSetFields.Add(new DataSetField
                                {
                                    DataSet = sourceDataSet,
                                    ColumnName = field.ColumnName,
                                    ColumnAlias = field.ColumnAlias,
                                    FieldType = field.FieldType,
                                    DataType = field.DataType
                                });
                            }
                            
                        }
                        else
                        {
                            foreach (var field in dataSetInput.Fields!)
                            {
                                if (sourceDataSet.Fields.Any(f => f.ColumnAlias == field.ColumnAlias))
                                {
                                    continue;
                                }

                                _db.DataSetFields.Add(new DataSetField()
                                {
                                    DataSet = sourceDataSet,
                                    ColumnName = field.ColumnName,
                                    ColumnAlias = field.ColumnAlias,
                                    FieldType = field.FieldType,
                                    DataType = field.DataType
                                });
                            }
                        }
                    }
                    else
                    {
                        // Если источник google sheets/ MS excel, то модель запрашивается через trasformFunction,
                        // поэтому имя, указанное в наборе данных НЕ соответствует имени в источнике данных
                        // странный момент, но требуется проверка по ColumnName для источников
                        if (!dataSetInputNameList.TrueForAll((name) =>
                                sourceFieldList.Exists(field => field.ColumnName == name)))
                        {
                            // For sheet sources, only input fields whose ColumnName is not stored
                            // yet are added; existing fields are kept.
                            foreach (var field in dataSetInput.Fields!)
                            {
                                if (!sourceDataSet.Fields.Any(f => f.ColumnName == field.ColumnName))
                                {
                                    _db.DataSetFields.Add(new DataSetField()
                                    {
                                        DataSet = sourceDataSet,
                                        ColumnName = field.ColumnName,
                                        ColumnAlias = field.ColumnAlias,
                                        FieldType = field.FieldType,
                                        DataType = field.DataType
                                    });
                                }
                            }
                        }
                    }

                    // удаляем лишние поля
                    // !!! google sheets/ MS excel проверяет по ColumnName
                    // если по алиасу, то будет удалено все, кроме одного поля
                    var fieldsToRemove = sourceFieldList.Where(w =>
                            dataSetInput.Fields?.All(column => (DataSourceType)dataSetInput.DataSourceType! != DataSourceType.max_google_oauth
                                ? column.ColumnAlias != w.ColumnAlias 
                                : !IsFieldUnionField(column.ColumnName) && column.ColumnAlias != w.ColumnAlias || IsFieldUnionField(column.ColumnName) && column.ColumnName != w.ColumnName) == true)
                        .ToList();

                    // A stored field is removed when no input column matches it. Example: stored
                    // aliases {a, b, c} and input {a, c} removes b. On max_google_oauth, input
                    // columns whose ColumnName contains "union_field" match by ColumnName and the
                    // rest by alias. On every other source type, including max_office365, matching
                    // uses the alias.
                    foreach (var field in fieldsToRemove)
                    {
                        _db.DataSetFields.Remove(field);
                    }

                    // Updates FieldType on stored fields that match an input field: by ColumnName
                    // for sheet sources and by ColumnAlias otherwise. Fields whose type did not
                    // change are left untouched.
                    foreach (var field in dataSetInput.Fields!)
                    {
                        switch ((DataSourceType)dataSetInput.DataSourceType!)
                        {
                            case DataSourceType.max_google_oauth:
                            case DataSourceType.max_office365:
                            {
                                var fieldTarget = sourceFieldList
                                    .Find(f => f.ColumnName == field.ColumnName);
                    
                                // The comparison is false only when a matching field exists with
                                // the same type; any other case goes on to assign the input type.
                                if (fieldTarget?.FieldType != field.FieldType)
                                {
                                    fieldTarget!.FieldType = field.FieldType;
                                    
                                    _db.DataSetFields.Update(fieldTarget);
                                }
                    
                                break;
                            }
                            default:
                            {
                                var fieldTarget = sourceFieldList
                                    .Find(f => f.ColumnAlias == field.ColumnAlias);

                                // For other sources a missing match is skipped, so only existing
                                // fields with a different type are updated.
                                if (fieldTarget != null && fieldTarget.FieldType != field.FieldType)
                                {
                                    fieldTarget.FieldType = field.FieldType;
                                    _db.DataSetFields.Update(fieldTarget);
                                }

                                break;
                            }
                        }
                    }
                }

                // Also returned straight away when NeedTestRequest is false, in which case no
                // field changes were made.
                return OperationResult.Success();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occured while deleting DataSet {dataSetId}", sourceDataSet.Id);
                return OperationResult.Error(e);
            }
        }

        /// <summary>
        /// Returns true when the column name contains "union_field" in any letter case, and false
        /// for null. For example, "Union_Field_2" gives true and "price" gives false.
        /// </summary>
        internal static bool IsFieldUnionField(string? columnName)
        {
            return columnName?.Contains("union_field", StringComparison.InvariantCultureIgnoreCase) is true;
        }

        /// <summary>
        /// Удалить таблицы по датасорсу
        /// </summary>
        /// <param name="dataSetIds"></param>
        /// <param name="needAudit"></param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        public async Task<IOperationResult> BulkDeleteDataSetsAsync(int[] dataSetIds, 
            bool needAudit = true, CancellationToken cToken = default)
        {
            // Load, access-check and loop errors are logged and returned as an error result.
            try
            {
                // Get From DB
                var dataSetList = await _db.DataSets
                    .Include(s => s.Fields)
                    .Include(s => s.DataTransferJobInfos)
                        .ThenInclude(d => d.DataTransferLogs)
                    .Where(ds => dataSetIds.Contains(ds.Id))
                    .ToListAsync(cancellationToken: cToken);
                
                // NotFound is returned only when none of the ids match; ids with no matching row
                // are skipped.
                if (dataSetList.Count == 0)
                {
                    return OperationResult.NotFound(_localizer["DataSetIsNotFound"].ToString());
                }
                
                // Check access
                var existAccess = await _accessCheckerFacade.CheckAllAccessResourcesAsync(dataSetList, AllowOperationType.Delete,
                    cancellationToken: cToken);
                
                if (!existAccess)
                {
                    return OperationResult.AccessDenied();
                } 
                
                // удаление DataSet-ов
                foreach (var dataSet in dataSetList)
                {
                    // Each data set is deleted by its own call, which saves on its own, so earlier
                    // deletes stay committed if a later one fails.
                    await DeleteDataSetNoAccessCheckAsync(dataSet, needAudit, cToken);
                }

                return OperationResult.Success();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occured while deleting DataSets");
                return OperationResult.Error<string>(e);
            }
        }

        /// <summary>
        /// Получить информацию об аудитных записях, связанных с данным датасетом(удаления датасета в списке детей)
        /// </summary>
        /// <param name="dataSetId">Id датасета</param>
        /// <returns></returns>
        public async Task<IOperationResult<AdminDataSetRelatedDto>> GetAdminDataSetRelatedAsync(int dataSetId)
        {
            // Collects audit records for the data set itself and for its transformations, then
            // maps both into one list.
            var dataSetAudits = await _auditService.GetAuditsAsync("dataset", dataSetId, null);

            var result = new AdminDataSetRelatedDto()
            {
                AuditRecords = _mapper.Map<List<AdminDataSetAuditDto>>(dataSetAudits)
            };

            var dataSetTransformationAuditAudits = await _auditService
                .GetAuditsAsync("datasettransformation", dataSetId, null);
            
            result.AuditRecords
                .AddRange(_mapper.Map<List<AdminDataSetAuditDto>>(dataSetTransformationAuditAudits));

            // These constants are passed positionally to GetAuditAsync together with the "common"
            // key and true.
            const int defaultItemsOnPage = 10000;
            const int defaultMaxCount = 5;
            const AuditSortByType defaultSortBy = AuditSortByType.Timestamp;
            const bool defaultSortDesc = true;
            
            // Определяем id моделей
            var idsAuditRecords = result.AuditRecords.Select(ard => ard.Id);

            // Requests the audit entries for the collected ids, including child responses.
            var auditCont = await _auditService.GetAuditAsync(idsAuditRecords, 0, defaultItemsOnPage, "common", 
                defaultMaxCount, defaultSortBy, defaultSortDesc, true);

            // Keeps only entries that have child responses. The first condition implies the
            // second, so the filter reduces to ChildResponse.Count != 0.
            var auditWithChildren = (from auditDto in auditCont.Contents
                where (auditDto.Id == 0 && auditDto.ChildResponse.Count != 0) ||
                      auditDto.ChildResponse.Count != 0
                select auditDto).ToList();
            
            // For each mapped record whose id appears among entries with children, Remark is set
            // to the string of its child records, fetched with one call per record.
            foreach (var aa in result.AuditRecords.Where(aa => auditWithChildren.Any(dto => dto.Id == aa.Id)))
            {
                aa.Remark = await _auditService.GetAuditChildrenRecordsStringAsync(aa.Id);
            }
            
            // Returned without a try/catch, so exceptions from the audit service propagate to the
            // caller.
            return OperationResult.Success(result);
        }
    }
}
