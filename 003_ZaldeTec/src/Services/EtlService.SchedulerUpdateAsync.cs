/*
 * Creates or updates an ETL table's load schedule and keeps a recurring background job and a
 * "Scheduled" job record in step with it. The table and its data source are looked up first, then
 * access is checked, depending on the table type. Then the table and source are checked as able to
 * take a schedule, and any increment settings are validated. The scheduler row is inserted or
 * edited and saved. After that, an enabled schedule with a cron expression replaces the pending
 * job record and registers the recurring job, while a disabled one removes both.
 */
using Cronos;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.Services;

public sealed partial class EtlService
{
    /// <summary>
    /// Returns NotFound when the table or its data source is missing, AccessDenied or Error when a
    /// check fails, and Success otherwise, including when an enabled schedule has no cron
    /// expression.
    /// </summary>
    public async Task<IOperationResult> CreateOrChangeEtlSchedulerAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken = default)
    {
        var etlTable = await _db.EtlTables.FirstOrDefaultAsync(x => x.Id == inputModel.EtlTableId, cToken);

        if (etlTable == null)
            return OperationResult.NotFound();

        // The data source id is derived from the table by the helper, and its record must exist
        // before any access check runs.
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        var datasource = await _db.DataSources.FirstOrDefaultAsync(x => x.Id == dataSourceId, cToken);

        if (datasource == null)
            return OperationResult.NotFound(new Exception(nameof(DataSource) + "IsNotFound")); // Источник данных не найден

        var userId = await _usersService.GetCurrentUserIdAsync(cToken); // операцию может выполнить не только администратор

        // A data set needs Update and Read on itself plus Read on its data source; because of the
        // && chain, later checks are skipped once one fails. Tables of any other type get no
        // access check here.
        if (etlTable is DataSet)
        {
            var isAccessAllowed = await _accessCheckerFacade.CheckAsync<DataSet, int>(inputModel.EtlTableId, AllowOperationType.Update, cToken: cToken);
            isAccessAllowed = isAccessAllowed && await _accessCheckerFacade.CheckAsync<DataSet, int>(inputModel.EtlTableId, AllowOperationType.Read, cToken: cToken);

            isAccessAllowed = isAccessAllowed && await _accessCheckerFacade.CheckAsync<DataSource, int>(datasource.Id, AllowOperationType.Read, cToken: cToken);

            if (!isAccessAllowed)
                return OperationResult.AccessDenied();
        }
        
        else if (etlTable is SectionAccessTable sectionAccessTable)
        {
            // For a section access table, only Read on its owning application is checked,
            // explicitly for the current user.
            var isAccessAllowed = await _accessCheckerFacade
                .WithUser(userId)
                .CheckAsync<Application, int>(sectionAccessTable.ApplicationId, AllowOperationType.Read, cToken: cToken);

            if (!isAccessAllowed)
                return OperationResult.AccessDenied();
        }
        
        if (!etlTable.CheckSuitableForSettingSchedule())
            return OperationResult.Error(new Exception("Набор данных не подходит для установки регламентного обновления."));

        if (!await datasource.CheckSchedulePossibleAsync(_db, cToken))
            return OperationResult.Error(new Exception(_localizer["SchedulingLockForSharedFiles"]));

        IIncrementalContext? incrementalContext = null;

        var increaseContextResult = await ValidateIncrementSettingsAsync(inputModel, cToken);

        // Any status other than Success or Exception leaves the context null, so the plain full
        // transfer is scheduled further down.
        switch (increaseContextResult.Status)
        {
            case StatusOperation.Success:
                incrementalContext = increaseContextResult.Result;
                break;

            case StatusOperation.Exception:
                return OperationResult.Error(increaseContextResult.Exception);

            default:
                break;
        }

        var scheduler = await _db.EtlTableLoadSchedulers.FirstOrDefaultAsync(f => f.EtlTableId == inputModel.EtlTableId, cToken);

        if (scheduler == null)
        {
            // The factory is picked by table type, and increment field and offset are passed only
            // when the settings model implements the matching interface, otherwise null.
            _db.EtlTableLoadSchedulers.Add(EtlHelper.GetEtlTableLoadSchedulerFactory(etlTable).Create(
                inputModel.EtlTableId,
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

            // Only data set schedulers store increment settings; other scheduler types keep just
            // cron, enabled flag and time zone.
            if (scheduler is DataSetLoadScheduler dataSetLoadScheduler)
            {
                dataSetLoadScheduler.IncrementalType = inputModel.IncrementSettings?.Type;
                dataSetLoadScheduler.IncrementalFieldId = (inputModel.IncrementSettings as IIncrementSettingsViewModelWithField)?.FieldId;
                dataSetLoadScheduler.IncrementalFieldOffset = (inputModel.IncrementSettings as IIncrementSettingsViewModelWithOffset)?.FieldOffset;
            }

            _db.Update(scheduler);
            await _db.SaveChangesAsync(cToken);
        }

        // FindSystemTimeZoneById throws for an unknown id, and by then the scheduler row is
        // already saved.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(inputModel.TimeZone);

        // The id depends only on the table id, e.g. table 42 gives "etl_loader_dataSet_42", so
        // AddOrUpdate replaces that table's earlier job and RemoveIfExists finds it.
        var jobTableId = $"etl_loader_dataSet_{inputModel.EtlTableId}";

        // The latest pending record by start date stands for the currently scheduled run.
        var startedJob = await _db.DataTransferJobInfos
            .Where(x => x.EtlTableId == inputModel.EtlTableId && x.Status == DataTransferJobStatus.Scheduled)
            .OrderByDescending(x => x.DateStart)
            .FirstOrDefaultAsync(cToken);

        if (inputModel.Enabled)
        {
            // With no cron expression the saved scheduler is left as is, and the background job
            // and pending record are not touched.
            if (string.IsNullOrEmpty(inputModel.CronExpression))
                return OperationResult.Success();

            if (startedJob != null)
                _db.DataTransferJobInfos.Remove(startedJob);

            // Cronos throws on a malformed expression. GetNextOccurrence gives the next UTC
            // instant after now in the given zone. For example, "0 3 * * *" in UTC at 01:00 gives
            // 03:00 the same day.
            var date = CronExpression.Parse(inputModel.CronExpression);

            var userName = _usersService.GetCurrentUserName();

            _db.DataTransferJobInfos.Add(new DataTransferJobInfo()
            {
                EtlTableId = inputModel.EtlTableId,
                UserId = userId,
                UserName = userName,
                DateStart = date.GetNextOccurrence(DateTime.UtcNow, timeZone)!.Value,
                Status = DataTransferJobStatus.Scheduled,
            });

            // The new pending record is saved before the recurring job is registered, so it exists
            // even if registration fails.
            await _db.SaveChangesAsync(cToken);

            try
            {
                if (incrementalContext is not null)
                {
                    // The incremental context is converted to its serializable form, and that
                    // value is what the stored job call carries.
                    var serializableContext = SerializableIncrementalContextHelper.Serialize(new SerializableIncrementalContext(incrementalContext));

                    // The stored calls receive CancellationToken.None instead of this request's
                    // token, and true as their third argument.
                    _backgroundProcessing.AddOrUpdate(jobTableId,
                        () => StartIncrementalEtlTransferAsync(serializableContext, userId, true, CancellationToken.None),
                        inputModel.CronExpression,
                        inputModel.TimeZone,
                        false);
                }
                else
                {
                    _backgroundProcessing.AddOrUpdate(jobTableId,
                        () => StartEtlTransferAsync(inputModel.EtlTableId, userId, true, CancellationToken.None),
                        inputModel.CronExpression,
                        inputModel.TimeZone,
                        false);
                }
            }
            catch (ArgumentException argExc)
            {
                // An ArgumentException from job registration is caught, so the method still
                // returns Success. The earlier pending record found above then gets Failed status,
                // an end time and the exception message.
                if (startedJob != null)
                {
                    startedJob.Status = DataTransferJobStatus.Failed;
                    startedJob.DateEnd = DateTime.UtcNow;
                    startedJob.Comment = argExc.Message;
                    _db.Update(startedJob);

                    await _db.SaveChangesAsync(cToken);
                }
            }
        }
        else
        {
            // Disabling removes the recurring job first, then deletes the pending record if there
            // is one.
            _backgroundProcessing.RemoveIfExists(jobTableId);

            if (startedJob != null)
            {
                _db.DataTransferJobInfos.Remove(startedJob);

                await _db.SaveChangesAsync(cToken);
            }
        }

        return OperationResult.Success();
    }
}
