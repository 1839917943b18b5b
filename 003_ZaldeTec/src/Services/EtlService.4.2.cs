/*
 * Saves a data-table load schedule and keeps the database and the background job scheduler in sync
 * with it. The method first loads the table and its data source, then checks the caller's access
 * and whether the table suits scheduling. It validates the increment settings, then creates or
 * updates the table's scheduler row. Finally it registers or removes a recurring background job,
 * and it replaces or deletes the newest Scheduled job-info record that shows the next planned run.
 */
using Cronos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Factories.Abstract;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services
{
    public sealed partial class EtlService : ZaldeTec.Services.Interfaces.IEtlService
    {
        public async Task<IOperationResult> SaveEtlTableScheduleAsync(EtlTableScheduleViewModel inputModel, CancellationToken cToken)
        {
            var etlTableId = inputModel.EtlTableId;
            EtlTable etlTable = await _db.EtlTables.FirstOrDefaultAsync(x => x.Id == etlTableId, cToken);
            if (etlTable == null)
                return OperationResult.NotFound();

            // The data source id comes from the table through the helper, so access and scheduling
            // checks below use the source the table actually belongs to.
            var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);
            DataSource dataSource = await _db.DataSources.FirstOrDefaultAsync(x => x.Id == dataSourceId, cToken);
            if (dataSource == null)
                return OperationResult.NotFound(new Exception("DataSourceIsNotFound"));

            ClaimsPrincipal user = _usersService.GetCurrentUserClaimsPrincipal();
            string userId = await ((ICurrentUserProvider)_usersService).GetCurrentUserIdAsync(cToken);

            // A DataSet needs Read and Update on itself plus Read on its data source, and any
            // failure denies access. A SectionAccessTable needs Update on its application. Any
            // other table type goes on with no access check here.
            switch (etlTable)
            {
                case DataSet:
                    if (!await _resourceService.IsResourceAccessible(user, ResourceType.DataSet, etlTableId.ToString(), ZaldeTecOperations.Read, false, cToken)
                        || !await _resourceService.IsResourceAccessible(user, ResourceType.DataSet, etlTableId.ToString(), ZaldeTecOperations.Update, false, cToken)
                        || !await _resourceService.IsResourceAccessible(user, ResourceType.DataSource, dataSource.Id.ToString(), ZaldeTecOperations.Read, false, cToken))
                        return OperationResult.AccessDenied();
                    break;
                case SectionAccessTable sectionAccessTable:
                    if (!await _accessChecker.CheckAsync<Application, int>(sectionAccessTable.ApplicationId, AllowOperationType.Update, userId, cToken))
                        return OperationResult.AccessDenied();
                    break;
            }

            if (!etlTable.CheckSuitableForSettingSchedule())
                return OperationResult.Error(new Exception("Набор данных не подходит для установки регламентного обновления."));

            if (!await dataSource.CheckSchedulePossibleAsync(_db, cToken))
                return OperationResult.Error(new Exception(_localizer["SchedulingLockForSharedFiles"]));

            IIncrementalContext incrementalContext = null;
            IOperationResult<IIncrementalContext> validationResult = await ValidateIncrementSettingsViewModelAsync(inputModel, cToken);
            // Only Error stops the save. On Success the context enables incremental loading, while
            // any other status leaves it null, so a full transfer job is scheduled instead.
            switch (validationResult.Status)
            {
                case StatusOperation.Success:
                    incrementalContext = validationResult.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error(validationResult.Exception);
            }

            EtlTableLoadScheduler scheduler = await _db.EtlTableLoadSchedulers.FirstOrDefaultAsync(f => f.EtlTableId == etlTableId, cToken);
            // One scheduler row exists per table id. If none is found, a factory chosen by table
            // type creates it. Field id and offset are passed only when the settings model
            // implements the matching interface, otherwise null.
            if (scheduler == null)
            {
                IEtlTableLoadSchedulerFactory schedulerFactory = EtlHelper.GetEtlTableLoadSchedulerFactory(etlTable);
                _db.EtlTableLoadSchedulers.Add(schedulerFactory.Create(
                    etlTableId,
                    inputModel.CronExpression,
                    inputModel.Enabled,
                    inputModel.TimeZone,
                    inputModel.IncrementSettings?.Type,
                    (inputModel.IncrementSettings as IIncrementSettingsViewModelWithField)?.FieldId,
                    (inputModel.IncrementSettings as IIncrementSettingsViewModelWithOffset)?.FieldOffset));
                await _db.SaveChangesAsync(cToken);
            }
            else
            {
                scheduler.CronExpression = inputModel.CronExpression;
                scheduler.IsEnabled = inputModel.Enabled;
                scheduler.TimeZone = inputModel.TimeZone;
                // Only a DataSetLoadScheduler stores increment settings. Other scheduler types get
                // only cron, enabled flag and time zone updated.
                if (scheduler is DataSetLoadScheduler dataSetScheduler)
                {
                    dataSetScheduler.IncrementalType = inputModel.IncrementSettings?.Type;
                    dataSetScheduler.IncrementalFieldId = (inputModel.IncrementSettings as IIncrementSettingsViewModelWithField)?.FieldId;
                    dataSetScheduler.IncrementalFieldOffset = (inputModel.IncrementSettings as IIncrementSettingsViewModelWithOffset)?.FieldOffset;
                }
                _db.Update(scheduler);
                await _db.SaveChangesAsync(cToken);
            }

            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(inputModel.TimeZone);
            // The job id depends only on the table id, so saving again replaces the same recurring
            // job rather than adding a second one.
            string jobId = string.Format("etl_loader_dataSet_{0}", etlTableId);
            // Picks the most recent record still in Scheduled status, which is the one this save
            // replaces or removes.
            DataTransferJobInfo scheduledJob = await _db.DataTransferJobInfos
                .Where(x => x.EtlTableId == etlTableId && x.Status == DataTransferJobStatus.Scheduled)
                .OrderByDescending(x => x.DateStart)
                .FirstOrDefaultAsync(cToken);

            if (inputModel.Enabled)
            {
                // An enabled schedule with no cron expression still keeps the saved scheduler row.
                // The existing background job and scheduled record are left as they are.
                if (string.IsNullOrEmpty(inputModel.CronExpression))
                    return OperationResult.Success();

                if (scheduledJob != null)
                    _db.DataTransferJobInfos.Remove(scheduledJob);

                // The next run is computed in the given time zone from the current UTC instant,
                // excluding that instant itself. For example, with cron "0 3 * * *" the record
                // gets the next 03:00 local time, expressed in UTC. Removing the old record and
                // adding this one are saved together at the SaveChangesAsync call.
                CronExpression cronExpression = CronExpression.Parse(inputModel.CronExpression);
                string userName = _usersService.GetCurrentUserName();
                _db.DataTransferJobInfos.Add(new DataTransferJobInfo
                {
                    EtlTableId = etlTableId,
                    UserId = userId,
                    UserName = userName,
                    DateStart = cronExpression.GetNextOccurrence(DateTime.UtcNow, timeZone, false).Value,
                    Status = DataTransferJobStatus.Scheduled
                });
                await _db.SaveChangesAsync(cToken);

                try
                {
                    if (incrementalContext != null)
                    {
                        // The incremental context is serialized to a string, so the stored job
                        // carries plain-string arguments rather than the live context object.
                        string context = SerializableIncrementalContextHelper.Serialize(new SerializableIncrementalContext(incrementalContext));
                        // The job expression is stored and runs later, so it gets
                        // CancellationToken.None instead of the request token. The third argument
                        // passed as true is the same for both job kinds.
                        _backgroundProcessing.AddOrUpdate(jobId, () => StartIncrementalEtlTransferAsync(context, userId, true, CancellationToken.None), inputModel.CronExpression, inputModel.TimeZone, false);
                    }
                    else
                    {
                        _backgroundProcessing.AddOrUpdate(jobId, () => StartEtlTransfer(etlTableId, userId, true, CancellationToken.None), inputModel.CronExpression, inputModel.TimeZone, false);
                    }
                }
                catch (ArgumentException ex)
                {
                    // If registering the job throws ArgumentException, the earlier scheduled
                    // record, if there was one, is marked Failed with an end time and the message.
                    // The exception is not rethrown, so the method still returns success.
                    if (scheduledJob != null)
                    {
                        scheduledJob.Status = DataTransferJobStatus.Failed;
                        scheduledJob.DateEnd = DateTime.UtcNow;
                        scheduledJob.Comment = ex.Message;
                        _db.Update(scheduledJob);
                        await _db.SaveChangesAsync(cToken);
                    }
                }
            }
            else
            {
                // Disabling removes the recurring job by the same id and deletes the pending
                // scheduled record, while the scheduler row stays with IsEnabled false.
                _backgroundProcessing.RemoveIfExists(jobId);
                if (scheduledJob != null)
                {
                    _db.DataTransferJobInfos.Remove(scheduledJob);
                    await _db.SaveChangesAsync(cToken);
                }
            }

            return OperationResult.Success();
        }
    }
}
