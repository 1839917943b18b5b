/*
 * Prepares and queues full ETL loads for data sets, and checks whether an edited data set may be
 * saved. RunPrepareFullLoadAsync validates the data set, its data source, the caller's rights and
 * the stored ETL fields, auditing some rejections, then hands the data set entity to
 * StartEtlTransferReturnIdAsync. QueueFullTransferAsync refuses to queue while a loader for the
 * same table is processing unless forced. When forced, it deletes those jobs and marks the newest
 * running transfer record as canceled before enqueuing StartEtlTransferAsync. ForbiddenSaveAsync
 * compares the incoming view model with the saved data set and its stored ETL fields.
 */
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services
{
    public sealed partial class DataSetsService : IDataSetsService
    {
        /// <summary>
        /// Start full load of data set.
        /// </summary>
        public async Task<IOperationResult<int>> RunPrepareFullLoadAsync(int dataSetId, ClaimsPrincipal user, bool forceReload, CancellationToken cToken)
        {
            // The data set is loaded with its DataSource and Fields navigation properties, and
            // this same entity is later passed to StartEtlTransferReturnIdAsync.
            var dataSet = await _db.DataSets
                .Include(i => i.DataSource)
                .Include(i => i.Fields)
                .FirstOrDefaultAsync(f => f.Id == dataSetId, cToken);

            if (dataSet == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.LOAD, "dataSet", string.Empty, dataSetId, "Failed", "DataSet is not found");
                return OperationResult.Error<int>(new Exception(_localizer["DataSetIsNotFound"].ToString()));
            }

            // Starting a load needs Update rights on the data set, and a refusal is audited with
            // the data set name; the later Read check on the data source returns without an audit
            // record.
            if (!await _accessCheckerFacade.CheckAsync(AllowOperationType.Update, dataSet, cToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.LOAD, "dataSet", dataSet.Name, dataSetId, "Failed", "AccessDenied");
                return OperationResult.AccessDenied<int>();
            }

            // Failed for direct load
            if (dataSet.IsDirect)
            {
                // Direct data sets are rejected before any data source lookup.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.LOAD, "dataSet", dataSet.Name, dataSet.Id, "Failed", "Data load error occured");
                return OperationResult.Error<int>(new Exception(_localizer["DataSetIsDirectLoadError"].ToString()));
            }

            // Finding data set data source
            var dataSource = await _db.DataSources.Include(x => x.Parameters).FirstOrDefaultAsync(x => x.Id == dataSet.DataSourceId, cToken);
            // The data source is queried again with its Parameters, keyed by dataSet.DataSourceId.
            if (dataSource == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.LOAD, "dataSet", dataSet.Name, dataSetId, "Failed", "Data connection is not found");
                return OperationResult.Error<int>(new Exception(_localizer["DataSourceIsNotFound"].ToString()));
            }

            // Check access to data source
            if (!await _accessCheckerFacade.CheckAsync(dataSource, AllowOperationType.Read, cToken))
            {
                return OperationResult.AccessDenied<int>();
            }

            // The user id is resolved from the identity name, and both the id and the name are
            // passed on to the transfer.
            var currentUserId = await _usersService.GetUserIdByName(user.Identity.Name);

            // Check the correct of the source: should be the fields in it
            if (!await _db.EtlTableFields.AnyAsync(x => x.EtlTableId == dataSetId, cToken))
            {
                // Reached when no EtlTableFields row has an EtlTableId equal to the data set id,
                // so a data set without stored fields never starts a transfer.
                return OperationResult.Error<int>(new ZaldeTec.Exceptions.Concrete.DataSet.DataSetNotSavedException(_dataSetLocalizer["DataSetNotSaved"]));
            }

            // Only DataSetTransferNotPreparedException becomes an error result; it is logged and
            // replaced by a localized message, while any other exception propagates to the caller.
            try
            {
                return await StartEtlTransferReturnIdAsync(dataSet, currentUserId, user.Identity.Name, forceReload, cToken);
            }
            catch (DataSetTransferNotPreparedException e)
            {
                _logger.LogError(e, e.Message);
                return OperationResult.Error<int>(new Exception(_dataSetLocalizer["DataSetTransferNotPrepared"]));
            }
        }

        /// <summary>
        /// Queue data set ETL transfer.
        /// </summary>
        public async Task QueueFullTransferAsync(string userId, EtlTable etlTable, CancellationToken cancellationToken, bool forceTransferStart, string userName)
        {
            // The recurring job id is built from the table id; for example, table 42 gives
            // etl_loader_dataSet_42.
            var jobId = $"etl_loader_dataSet_{etlTable.Id}";
            // Each processing job whose string arguments include the table id as text, such as
            // "42", counts as a running loader for this table; OfType<string> skips non-string
            // arguments.
            var etlLoaderIds = JobStorage.Current.GetMonitoringApi().ProcessingJobs(0, int.MaxValue)
                .Where(j => j.Value.Job.Args.OfType<string>().Any(a => a == etlTable.Id.ToString())).ToList();

            // Without forceTransferStart, a processing recurring job or any matched loader makes
            // the call throw instead of queuing a second transfer.
            if ((string.Equals(_backgroundProcessing.GetJobState(jobId), Hangfire.States.ProcessingState.StateName, System.StringComparison.Ordinal) || etlLoaderIds.Count != 0) && !forceTransferStart)
            {
                throw new InvalidOperationException();
            }

            // Forcing first clears what is running: the recurring job's last run, every matched
            // processing job, and the newest Run transfer record for the table.
            if (forceTransferStart)
            {
                List<RecurringJobDto> recurringJobs;
                // The storage connection is disposed as soon as the recurring job list has been
                // read.
                using (var connection = JobStorage.Current.GetConnection())
                {
                    recurringJobs = connection.GetRecurringJobs();
                }

                // The null-conditional Find tolerates a null list, and a recurring job without a
                // LastJobId leaves nothing to delete.
                var recurringJob = recurringJobs?.Find(rj => rj.Id == jobId);

                if (recurringJob != null && !string.IsNullOrEmpty(recurringJob.LastJobId))
                {
                    _backgroundProcessing.Delete(recurringJob.LastJobId);
                }

                foreach (var j in etlLoaderIds)
                {
                    _backgroundProcessing.Delete(j.Key);
                }

                // Only the newest Run record by DateStart is canceled; older Run records for the
                // same table keep their status.
                var dtJobInfo = await _db.DataTransferJobInfos.Where(i => i.EtlTableId == etlTable.Id && (int)i.Status == (int)DataTransferJobStatus.Run)
                    .OrderByDescending(i => i.DateStart)
                    .FirstOrDefaultAsync(cancellationToken);

                if (dtJobInfo != null)
                {
                    // The record is closed with a UTC end time and the canceling user's name, and
                    // it is saved before the new job is queued.
                    dtJobInfo.Status = DataTransferJobStatus.Canceled;
                    dtJobInfo.DateEnd = DateTime.UtcNow;
                    dtJobInfo.Comment = $"Canceled by user '{userName}'";

                    _db.Update(dtJobInfo);
                    await _db.SaveChangesAsync(cancellationToken);
                }
            }

            // Queue ETL transfer
            _backgroundProcessing.Enqueue(() =>
                StartEtlTransferAsync(etlTable.Id, userId, false, true, default));
        }

        /// <summary>
        /// Check if data set is prevent save when saving.
        /// 
        /// Previous ETL transfer must be completed.
        /// Data source and input fields are same.
        /// Table name are same.
        /// </summary>
        public async Task<IOperationResult> ForbiddenSaveAsync(DataSetViewModel dataSetInput, DataSet sourceDataSet, bool areDataSourcesDifferent, string oldDataSetName, CancellationToken cancellationToken)
        {
            // Only data sets already saved in DWH are validated. For those, a direct input returns
            // success before any field comparison.
            DataSetFieldViewModel[] inputDataFields;
            // Finish validation on save if data set is not saved yet
            if (!sourceDataSet.IsSavedInDwh)
                return OperationResult.Success;

            // Check if old source is new
            if ((!string.Equals(dataSetInput.Query, sourceDataSet.Query) ||
                    (dataSetInput.DataSourceId != sourceDataSet.DataSourceId) ||
                      !(areDataSourcesDifferent && !sourceDataSet.IsSavedInDwh)) &&
                    dataSetInput.IsDirect) return OperationResult.Success;

            // If it is equals, we should check data fields
            var sameSource = string.Equals(dataSetInput.Query, sourceDataSet.Query) ||
                    (dataSetInput.DataSourceId != sourceDataSet.DataSourceId) ||
                      !(areDataSourcesDifferent && !sourceDataSet.IsSavedInDwh);

            // If sources are same, but some differences were made - it is not allowed to save
            if (sameSource)
            {
                // A null Fields array is treated as empty, so any stored field then fails the
                // match below.
                inputDataFields = dataSetInput.Fields ?? Array.Empty<DataSetFieldViewModel>();
                // The stored ETL fields are the reference set; because the loop walks them, input
                // fields without a stored counterpart are not checked here.
                var dsFields = (await _db.EtlTableFields.Where(x => x.EtlTableId == dataSetInput.Id).ToArrayAsync(cancellationToken));
                foreach (var field in dsFields)
                {
                    // Fields are paired by Id, and a stored field that is missing from the input
                    // rejects the save.
                    var inputField = inputDataFields.FirstOrDefault(x => x.Id == field.Id);
                    if (inputField == null)
                        return OperationResult.Error(new DataSetCantSaveException(_dataSetLocalizer["SourceNotSame"]));

                    // A change to the Name, Type (compared as the enum's int value), Caption,
                    // Length, DecimalPlaces or OrderNum of a stored field rejects the save with
                    // SourceNotSame.
                    if (inputField.Name != field.Name || inputField.Type != (int)field.Type || (inputField.IsDirect && !sourceDataSet.IsSavedInDwh) ||
                        inputField.Caption != field.Caption || inputField.Length != field.Length || inputField.DecimalPlaces != field.DecimalPlaces ||
                        inputField.OrderNum != field.OrderNum)
                        return OperationResult.Error(new DataSetCantSaveException(_dataSetLocalizer["SourceNotSame"]));
                }
            }

            if (!sourceDataSet.IsSavedInDwh)
                return OperationResult.Success;

            // If table name exists - it is not allowed to save data set
            if (oldDataSetName != dataSetInput.Name &&
                    await _db.EtlTableFields.AnyAsync(x => x.EtlTableId == dataSetInput.Id))
                return OperationResult.Error(new DataSetCantSaveException(_dataSetLocalizer["SourceNotSame"]));

            // TableInDatabase must not match any other ETL table; the data set's own row is
            // excluded by Id.
            if (await _db.EtlTables.AnyAsync(i => i.TableInDatabase == dataSetInput.TableInDatabase && i.Id != dataSetInput.Id, cancellationToken))
                return OperationResult.Error(new Exception(_dataSetLocalizer["DataSetTableInDatabaseAlreadyExists"]));
            return OperationResult.Success;
        }
    }
}
