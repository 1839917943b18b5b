/*
 * Builds the load history of an ETL table, resets or interrupts its job state, and prepares its
 * scheduler view model. The history method reads transfer job records from the database, then
 * compares their user ids against a user lookup to tag runs whose user is gone. The cleaning and
 * interrupting methods work on a job cache repository keyed by ETL table id, and the interrupt
 * path requeues the recorded Hangfire job. The scheduler method checks section access and
 * read-only mode, then combines the sub-dataset tree, a warehouse flag and the active scheduler
 * profile. Failures are returned as operation results carrying localized exceptions.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AutoMapper;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Localization;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.DTO;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using Z.EntityFramework.Plus;
using LinqKit;
using System.Data;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.Grid;
using ZaldeTec.Helpers;
using ZaldeTec.Clickhouse;
using Npgsql;
using NpgsqlTypes;
using ZaldeTec.Configuration.RuntimeSettings;
using System.Linq;
using Microsoft.Extensions.Hosting;
using System.Collections.Concurrent;
using System.Threading;
using System.Security.Claims;
using ZaldeTec.Auth.Permissions;
using System.Text.Encodings.Web;
using NLog;
using ModelContextProtocol.Server;
using ModelContextProtocol;
using ZaldeTec.Models.Events;
using ZaldeTec.Models.SectionAccess;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Сервис для работы с ETL
    /// </summary>
    public sealed partial class EtlService : IEtlService
    {
        /// <summary>
        /// История загрузки выбранного набора данных
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="cToken">Токен отмены</param>
        public async Task<List<DataSetEtlLoadHistoryViewModel>> DataSetEtlLoadHistoryAsync(int id, CancellationToken cToken)
        {
            // Runs are ordered by start date, newest first, and ties are broken by the latest log
            // timestamp. For example, two runs started at the same moment with last logs at 10:05
            // and 10:01 come out in that order. LastLog is null for a run with no logs, and
            // HasTransfers is then false.
            var collection = _db.DataTransferJobInfos.AsNoTracking()
                .Where(i => i.EtlTableId == id)
                .Select(i =>
                    new
                    {
                        i.Id,
                        i.DateStart,
                        i.Status,
                        i.Comment,
                        i.UserId,
                        i.UserName,
                        LastLog = i.DataTransferLogs.Count > 0 ? i.DataTransferLogs.Max(l => l.TimeStamp) : (DateTime?)null,
                        HasTransfers = i.DataTransferLogs.Count > 0
                    })
                .OrderByDescending(x => x.DateStart)
                .ThenByDescending(x => x.LastLog);

            // The query runs here, so the user lookup below works on materialized rows and does
            // not go back to the database per run.
            var transfers = await collection.ToListAsync(cToken);

            // Duplicate user ids are removed before the lookup, so each user is fetched once
            // however many runs they started.
            var userIds = transfers.Select(x => x.UserId).Distinct().ToList();
            var users = await _usersService.GetUsersByIdsAsync(userIds, cToken);
            // Only the ids of users the lookup returned go into this set, and membership in it
            // decides the deleted marking below.
            var usersSet = new HashSet<string>();
            foreach (var u in users.Select(u => u.Id))
            {
                usersSet.Add(u);
            }

            var res = new List<DataSetEtlLoadHistoryViewModel>(transfers.Count);

            foreach (var i in transfers)
            {
                var userName = i.UserName;
                // A run is marked deleted only when it has a non-empty user id that is not the
                // reserved "ZALDETEC" id and that id is missing from the looked-up users. Runs
                // with no user id are never marked.
                if (!string.IsNullOrEmpty(i.UserId) &&
                    !usersSet.Contains(i.UserId) &&
                    !string.Equals(i.UserId, "ZALDETEC"))
                {
                    userName += " (Deleted)";
                }

                // Status is copied as the numeric value of its enum, not as a name.
                res.Add(new DataSetEtlLoadHistoryViewModel()
                {
                    Id = i.Id,
                    DateStart = i.DateStart,
                    UserName = userName,
                    Status = (int)i.Status,
                    Comment = i.Comment,
                    HasTransfers = i.HasTransfers
                });
            }

            return res;
        }

        /// <summary>
        /// Очищает статус выполнения ETL таблицы
        /// </summary>
        /// <param name="id">id ETL таблицы</param>
        /// <param name="cToken">Токен отмены</param>
        public async Task<IOperationResult> CleanEtlTaskStatus(int id, CancellationToken cToken)
        {
            // The cache entry is looked up by the ETL table id. When one exists, its state is set
            // to NotStarted.
            var taskOptional = await _jobCacheRepo.FindByIdAsync(id);
            if (!await taskOptional.NoneAsync(cToken))
            {
                await _jobCacheRepo.UpdateOneAsync(id, b => b.Set(a => a.State, EtlJobState.NotStarted));
            }

            // After the reset, the collection is queried again for entries with this id. Any match
            // is returned as an error whose data lists their Hangfire job ids, sorted and joined
            // with commas.
            var jobStates = await _jobCacheRepo.Collection.Where(i => i.Id == id).ToListAsync(cToken);
            if (jobStates.Any())
            {
                return new OperationResult(
                    InternalServerErrorException.New(ServerErrorResources.EtlTaskStatusNotCleaned,
                        new APIExceptionFormatData()
                        {
                            ValueName = ServerErrorResources.HangfireJobId,
                            ValueData = jobStates.Select(x => x.HangfireJobId).OrderBy(x => x).StrJoin(",")
                        }));
            }

            return OperationResult.Success;
        }

        /// <summary>
        /// Прерывает ETL загрузку
        /// </summary>
        /// <param name="etlTableId">id ETL таблицы</param>
        /// <param name="cToken">Токен отмены</param>
        public async Task<IOperationResult<EtlTableSchedulerViewModel>> InterruptEtl(int etlTableId, CancellationToken cToken)
        {
            // An unknown table id is reported as a bad request rather than a not-found error.
            var etlTable = await _db.EtlTables.FirstOrDefaultAsync(i => i.Id == etlTableId, cToken);
            if (etlTable == null)
            {
                return new OperationResult<EtlTableSchedulerViewModel>(
                    BadRequestException.New(ClientErrorResources.EtlViewTableNotFound));
            }

            var sat = etlTable.GetSectionAccessTable();
            var httpContext = _httpContextAccessor.HttpContext;
            // The method relies on a current HTTP context. The read-permission check is skipped
            // when the table has no section-access table or the context has no user.
            ClaimsPrincipal user = httpContext!.User;
            if (sat != null && user != null)
            {
                bool hasRead = _sectionAccessService.HasRead(user, sat, DataAccessToken.Scheduler);

                if (!hasRead)
                {
                    return new OperationResult<EtlTableSchedulerViewModel>(
                        ForbiddenException.New(ClientErrorResources.DataAccessDenied));
                }
            }

            // Tables whose scheduler profile is in read-only mode are rejected with a conflict
            // before any view data is gathered.
            if (await _etlLoadSchedulerService.IsInReadOnlyModeAsync(etlTableId, cToken))
            {
                return new OperationResult<EtlTableSchedulerViewModel>(
                    ConflictException.New(ClientErrorResources.SchedulerProfileInterruptionNotAllowed));
            }

            // The background flag is true only when the table's data set access is Group.
            var background = etlTable.DataSetAccess == (int)DataSetAccess.Group;

            var subDatasetTree = await _subDatasetTreeService.BuildTree(etlTable.Schema, false, cToken);

            // The warehouse check uses the table's full ClickHouse table name.
            var isWarehouse = await _postgresService.IsWarehouseAsync(etlTable.FullClickhouseTableName, cToken);

            var etlTableLoadScheduler = await _etlLoadSchedulerService.GetActiveProfileAsync(etlTableId, cToken);

            // The default background job schedules come from the active scheduler profile,
            // evaluated against this table.
            var rvm = EtlTableSchedulerViewModel.CreateFromEtlTable(etlTable, subDatasetTree,
                etlTableLoadScheduler.GetDefaultBackgroundJobSchedules(etlTable), isWarehouse, background);
            
            return OperationResult.Single(rvm);
        }

        /// <summary>
        /// Прерывает ETL загрузку
        /// </summary>
        /// <param name="id">id ETL таблицы</param>
        /// <param name="cToken">Токен отмены</param>
        public async Task<IOperationResult> InterruptEtlJob(int id, CancellationToken cToken)
        {
            var taskOptional = await _jobCacheRepo.FindByIdAsync(id);
            if (await taskOptional.NoneAsync(cToken))
            {
                // A missing cache entry is reported as not found, and the thrower on the next step
                // is only reached when an entry exists.
                return new OperationResult(NotFoundException.New(CommonResources.EtlProcessingNotFound));
            }

            var task = taskOptional.OrThrowWithNotFoundException();

            // A job that is not InProgress is put back to NotStarted and still reported as not
            // found, so no run is left recorded in any other state.
            if (task.State != EtlJobState.InProgress)
            {
                await _jobCacheRepo.UpdateOneAsync(id, x =>
                    x.Set(a => a.State, EtlJobState.NotStarted));
                return new OperationResult(NotFoundException.New(CommonResources.EtlProcessingNotFound));
            }

            // Without a Hangfire job id there is nothing to requeue, so the error carries the ETL
            // table id instead.
            if (string.IsNullOrEmpty(task.HangfireJobId))
            {
                return new OperationResult(
                    InternalServerErrorException.New(CommonResources.EtlProcessingHangfireJobIdIsNull,
                        new APIExceptionFormatData() { ValueName = ServerErrorResources.HangfireJobId, ValueData = id.ToString() }));
            }

            task.DisableTimeout = false;
            // Hangfire's Requeue moves the job back to the enqueued state and returns false when
            // that state change does not happen. A false result becomes a server error naming the
            // job id.
            var resBool = _backgroundJobClient.Requeue(task.HangfireJobId);
            if (!resBool)
            {
                return new OperationResult(
                    InternalServerErrorException.New(
                        CommonResources.EtlProcessingCancelationError,
                        new APIExceptionFormatData() { ValueName = ServerErrorResources.HangfireJobId, ValueData = task.HangfireJobId }));
            }

            return OperationResult.Success;
        }
    }
}
