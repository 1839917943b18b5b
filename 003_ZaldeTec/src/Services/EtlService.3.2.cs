/*
 * Runs one ETL data transfer for an integration table and records how it ended.
 * RunEtlDataTransferById resolves the table and its data source, stages a connection password when
 * the scheduler supplies no user id, and builds a data load controller from the user's claims,
 * incremental context and time zone. It then runs the load, updates the shared run counters and
 * log, refreshes or reads the scheduler record, and writes that record as serialized job info into
 * the data transfer temp folder. Any exception, including one rethrown from the load result, is
 * logged with its inner exception, written to the event log, counted as a JSON error and returned
 * as a failed result instead of propagating.
 */
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using NLog;
using ZaldeTec.Configuration;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataAccess;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataLoaders.Abstractions;
using ZaldeTec.DataLoaders.Abstractions.Exceptions;
using ZaldeTec.DataManipulation;
using ZaldeTec.Excel.DataAccess;
using ZaldeTec.Excel.Services.Interfaces;
using ZaldeTec.ExternalUserImport;
using ZaldeTec.FusionCache;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Uow;
using ZaldeTec.Infrastructure.Utils;
using ZaldeTec.Models;
using ZaldeTec.Models.AntityFramework.Context;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Enums;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Models.Exceptions;
using ZaldeTec.Repository;
using ZaldeTec.Resources.Localization;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.LogicalDataset.Interfaces;
using ZaldeTec.Services.MonitLabel.Interfaces;
using ZaldeTec.Services.Notifications.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.SerializationTypes.Etl.AppConfig;
using ZaldeTec.SerializationTypes.Etl.ComplexLoad;
using ZaldeTec.SerializationTypes.Etl.ComplexLoad.Enums;
using ZaldeTec.SerializationTypes.Etl.ComplexLoad.V4;
using ZaldeTec.SerializationTypes.Etl.ComplexLoad.V4.Enums;
using ZaldeTec.SerializationTypes.Etl.Extensions;
using ZaldeTec.SerializationTypes.Filters;
using ZaldeTec.SerializationTypes.Filters.Enums;
using ZaldeTec.Services.SqlDatabase.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Enums;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Search;
using ZaldeTec.Services.Excel.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services
{
    public sealed partial class EtlService : IEtlService
    {
        public async Task<IOperationResult> RunEtlDataTransferById(DataSetSchedulerViewModel inputModel,
            CancellationToken cToken)
        {
            // The schedule id doubles as the ETL table id, so every lookup below, and the branch
            // further down that tests it against zero, use the same value.
            var etlTableId = inputModel.IntegrationTableScheduleId;
            var dataSourceId = inputModel.SourceDataSource.Id;
            var userId = GetUserIdFromScheduler(inputModel);
            var context = $"ETL.RunEtlByTableId. Table Id: {etlTableId}, Data Source Id: {dataSourceId}, User Id: {userId}";
            // Logs the exception and only its first-level inner exception, each prefixed with the
            // run context so both entries can be matched to the same table, data source and user.
            async Task logErrorAsync(Exception exception, IZaldeTecLogger logger, Action<Exception, string> logAction)
            {
                logAction(exception, $"{context}. {exception.Message}. {exception.ExMessage()}");

                if (exception.InnerException != null)
                    logAction(exception.InnerException, $"{context} > InnerException: {exception.InnerException.Message}. {exception.InnerException.ExMessage()}");
            }

            try
            {
                logInformationOrAddWarning("Entering 'RunEtlDataTransferById'", EtlServiceLogEvents.DataTransfer,
                    context, failOnWarningFile);
                logInformationOrAddWarning(
                        "Connecting to sql server",
                        EtlServiceLogEvents.DataTransfer, context, failOnWarningFile);
                var etlTable = await GetEtlTable(etlTableId);
                var dataSource = await _sqlDatabaseService.GetDataSourceByIdAsync(dataSourceId);
                // A scheduler run without a user id takes the password passed in with the input
                // model, or else the stored one, and sets it through SetPasswordAsync before the
                // controller is built; DeletePassword removes it once the load has run.
                if (string.IsNullOrEmpty(userId))
                {
                    var input = new GetPasswordInput { DataSourceId = dataSource.Id };
                    string password;
                    if (inputModel.Password == null)
                    {
                        password = await _sqlDatabaseService.GetPasswordAsync(input);
                    }
                    else
                    {
                        password = inputModel.Password;
                    }

                    await _sqlDatabaseService.SetPasswordAsync(input, password);
                }

                // The claims come from the possibly empty user id, and their name identifier
                // selects the time zone passed to the controller together with the incremental
                // context for this table.
                var identityClaims = GetClaimsPrincipalByUserId(userId);
                var incrementalContext = _incrementalContextGenerator.GetIncrementalContext(etlTableId);
                var tzInput = new GetUserBaseTimeZoneInput
                {
                    UserId = identityClaims.GetNameIdentifier()
                };
                var timezone = await _userSessionService.GetUserBaseTimeZoneAsync(tzInput);
                var dataLoadController = await _etlTableDataLoadControllerGenerator.GetInstanceAsync(
                    identityClaims,
                    etlTableId,
                    incrementalContext,
                    timezone,
                    dataTransferFileNameCreateJsonOutcome.CommonFile,
                    new AnalysisParameters());

                // The load runs to completion here; errors it reports come back in the result and
                // are handled below, not thrown.
                var dataLoadControllerExecutionResult = await dataLoadController.ExecuteLoadAsync();

                string jsonFileName;
                // Internal servers name the job file after the database; other sources get a name
                // built from type, name and the schema read from the connection string.
                if (dataSource.IsServerInternal)
                {
                    jsonFileName = dataSource.DatabaseName;
                }
                else
                {
                    var schema = await GetSchemaFromDataSourceConnectionString(dataSource);
                    jsonFileName = TitlesHelper.GetJsonFileName(
                    dataSource.DataSourceType,
                    dataSource.Name,
                    schema);
                }

                _sqlDatabaseService.DeletePassword(new GetPasswordInput
                {
                    DataSourceId = dataSource.Id
                });

                string errorMessage;

                // When the result carries an inner exception it is rethrown into the catch block,
                // which writes the event log entry and returns failure. Errors without one are
                // only logged and counted, and the method goes on to write job info and return
                // success.
                if (dataLoadControllerExecutionResult.HasErrorsForExecution(out errorMessage, out var innerException))
                {
                    runIndicators.JsonErrors++;
                    logErrorOrAddWarning(
                        $"Data transfer for ETL table id {etlTableId} has been completed with errors. Inner exception: {innerException}",
                        EtlServiceLogEvents.DataTransfer, context, failOnWarningFile);
                    if (innerException != null)
                    {
                        throw innerException;
                    }
                }
                else
                {
                    runIndicators.JsonDataTransferred++;
                    logInformationOrAddWarning(
                        $"Data transfer for ETL table id {etlTableId} has been completed successfully.",
                        EtlServiceLogEvents.DataTransfer, context, failOnWarningFile);
                }

                EtlTableLoadScheduler etlTableLoadScheduler;
                // A non-zero schedule id stamps the schedule with the current time and user. With
                // zero, the latest run is read through the table's own scheduler id instead.
                if (inputModel.IntegrationTableScheduleId != 0)
                {
                    var etlTableScheduleInfo = new EtlTableScheduleInfo
                    {
                        Id = etlTableId,
                        LastUpdateDate = _dateTimeUtils.GetCurrentDateTime(),
                        LastUpdateBy = userId
                    };
                    etlTableLoadScheduler = await UpdateEtlTableLoadScheduleInfo(etlTableScheduleInfo);
                }
                else
                {
                    etlTableLoadScheduler = await _etlRepository.GetLastRunForSchedulerAsync(etlTable.EtlTableLoadSchedulerId);
                }

                // Logged after the error branch as well, so it also appears for runs that reported
                // errors without an inner exception.
                logInformationOrAddWarning($"The ETL data transfer for Integration table id {etlTableId} scusseded.",
                            EtlServiceLogEvents.DataTransfer, context, failOnWarningFile);

                // The scheduler record is mapped to the transfer job shape before serialization,
                // so only the mapped fields reach the file.
                var dataTransferJobInfo = Mapper.Map<EtlTableLoadScheduler, DataTransferJobInfo>(etlTableLoadScheduler);
                var json = ConvertToJson(dataTransferJobInfo);
                // Encoding.Unicode is UTF-16 little-endian, and GetBytes adds no byte order mark,
                // so readers of the file must assume that encoding.
                var jsonBytes = Encoding.Unicode.GetBytes(json);
                var filePath = Path.Combine(DataTransferJobsTempFolder, jsonFileName);
                logInformationOrAddWarning($"'RunEtlDataTransferById': Writing job info to '{filePath}'", "EtlService.DataTransfer", context, failOnWarningFile);
                // FileMode.Create overwrites an earlier file with the same name, so a later run
                // for the same data source replaces the previous job info. FileShare.None keeps
                // other handles from opening the file during the write.
                await using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(jsonBytes, 0, jsonBytes.Length);
                }
                logInformationOrAddWarning($"'RunEtlDataTransferById': Wrote job info to '{filePath}'", "EtlService.DataTransfer", context, failOnWarningFile);
                return new OperationResult { IsSuccess = true };
            }
            catch (Exception ex)
            {
                await logErrorAsync(ex, _logger, _logger.Error);
                // With no data source id and no buffer table, the integration table update is
                // closed through OnFinishIntegrationTableUpdateByIdAsync with a false flag, a zero
                // count, the current time, "[NA]" and an empty dictionary.
                var etlBufferTable = await _etlRepository.GetBufferTableByIntegrationIdAsync(etlTableId);
                if (dataSourceId == 0 && etlBufferTable == null)
                {
                    await OnFinishIntegrationTableUpdateByIdAsync(
                        etlTableId,
                        false,
                        0L,
                        _dateTimeUtils.GetCurrentDateTime(),
                        userId,
                        "[NA]",
                        new Dictionary<string, decimal>());
                }
                // The entry carries the message of the outer exception only; inner exception
                // details reach the logger above but not the event log.
                await _eventLogRepository.AddMessageWithUserInitialsAsync(
                    // login can be missing for unauthenticated operations like Hangfire jobs
                    String.IsNullOrEmpty(userId) ? LOGIN.DATA_LOADER : userId,
                    EventType.Error,
                    EventCategory.ETL,
                    $"ETL {context}: " + ex.Message + " " + ex.ExMessage());

                // The failure is counted and returned as a result, so the caller sees IsSuccess
                // false rather than an exception.
                runIndicators.JsonErrors++;
                return new OperationResult { IsSuccess = false };
            }
        }
    }
}
