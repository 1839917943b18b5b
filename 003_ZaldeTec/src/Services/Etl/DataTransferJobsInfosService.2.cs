/*
 * Records the lifecycle of data set transfer jobs as DataTransferJobInfo rows. A manual start or a
 * cron firing each yields an in-progress row, and a cron firing may also queue the next scheduled
 * row. CreateDataSetTransferStatusAsync is the shared builder: it resolves the user name, adds the
 * row and saves at once, so callers receive a persisted entity. The cron path reuses the newest
 * Scheduled row for the data set instead of inserting one. The copy path points the most recent
 * finished job of one table at another table and creates it through the repository.
 */
using Cronos;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Repositories.Implementation.DataSet;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Services.Interfaces;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl;

/// <inheritdoc cref="IDataTransferJobsInfosService"/>
public sealed class DataTransferJobsInfosService : IDataTransferJobsInfosService
{
    /// <summary>
    /// Shared context: entities added or updated by any method here are tracked together and
    /// written by the next SaveChangesAsync on it.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _databaseContext;
    private readonly IDataTransferJobInfoRepository _dataTransferJobInfoRepository;
    private readonly IUsersService _usersService;

    public DataTransferJobsInfosService(
        ZaldeTecDatabaseContext databaseContext,
        IDataTransferJobInfoRepository dataTransferJobInfoRepository,
        IUsersService usersService)
    {
        _databaseContext = databaseContext;
        _dataTransferJobInfoRepository = dataTransferJobInfoRepository;
        _usersService = usersService;
    }

    /// <inheritdoc/>
    public async Task<DataTransferJobInfo> SetStartManuallyEtlTransferAsync(
        DataSet dataSet,
        string transferId,
        string userId,
        CancellationToken cToken = default)
    {
        // The row starts InProgress at the current UTC time with no end date or comment, and it is
        // already saved inside CreateDataSetTransferStatusAsync.
        var newStatus = await CreateDataSetTransferStatusAsync(
            dataSet,
            userId,
            DataTransferJobStatus.InProgress,
            DateTime.UtcNow,
            null,
            null,
            cToken: cToken);
        await _databaseContext.SaveChangesAsync(cToken);
        return newStatus;
    }

    /// <inheritdoc/>
    public async Task<DataTransferJobInfo> SetStartDataTransferDueToCroneAsync(
        DataSet dataSet,
        string transferId,
        CronExpression croneExpression,
        CancellationToken cToken = default)
    {
        // Takes the Scheduled row with the latest DateStart and loads its EtlTable; if the data
        // set has none, the call throws InvalidOperationException before anything is changed.
        var lastScheduledReload = await _databaseContext.DataTransferJobInfos
            .Where(dt => dt.EtlTableId == dataSet.Id && dt.Status == DataTransferJobStatus.Scheduled)
            .OrderByDescending(dt => dt.DateStart)
            .Include(i=>i.EtlTable)
            .FirstOrDefaultAsync(cToken: cToken)
            ?? throw new InvalidOperationException("Cannot find scheduled transfer job to start reloading due to cron");

        // The existing scheduled row is promoted in place, so its UserId and DateStart are kept.
        lastScheduledReload.Status = DataTransferJobStatus.InProgress;
        _databaseContext.DataTransferJobInfos.Update(lastScheduledReload);

        // The next run is queued only when the data set has an enabled scheduler; without one,
        // this call adds no new Scheduled row.
        var loadScheduler = await _databaseContext.DataSetLoadSchedulers.FirstOrDefaultAsync(ds => ds.EtlTableId == dataSet.Id && ds.IsEnabled, cToken: cToken);

        if (loadScheduler != null)
        {
            // The scheduler's TimeZone must be a system time zone id, because
            // FindSystemTimeZoneById throws when no such zone is found.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(loadScheduler.TimeZone);
            // The next occurrence is computed from now in the scheduler's zone. For example, an
            // expression firing daily at 02:00 local yields the next 02:00 local time expressed in
            // UTC. The save inside this call also persists the status update above.
            await CreateDataSetTransferStatusAsync(
                dataSet,
                lastScheduledReload.UserId,
                DataTransferJobStatus.Scheduled,
                croneExpression.GetNextOccurrence(DateTime.UtcNow, timeZone)!.Value,
                null,
                null,
                cToken: cToken);
        }

        await _databaseContext.SaveChangesAsync(cToken);
        await _databaseContext.SaveChangesAsync(cToken);

        return lastScheduledReload;
    }

    /// <inheritdoc/>
    public async Task<DataTransferJobInfo> CreateDataSetTransferStatusAsync(
        DataSet dataSet,
        string userId,
        DataTransferJobStatus dataTransferJobStatus,
        DateTime dateStart,
        DateTime? dateEnd,
        string? comment,
        CancellationToken cToken = default)
    {
        // The display name is copied onto the row when it is created.
        var userName = await _usersService.GetUserName(userId);
        var newStatus = new DataTransferJobInfo
        {
            EtlTableId = dataSet.Id,
            UserId = userId,
            EtlTable = dataSet,
            UserName = userName,
            DateStart = dateStart,
            DateEnd = dateEnd,
            Status = dataTransferJobStatus,
            Comment = comment,
        };
        _databaseContext.DataTransferJobInfos.Add(newStatus);
        // Saving here also flushes any other pending changes on the shared context.
        await _databaseContext.SaveChangesAsync(cToken);
        return newStatus;
    }

    /// <inheritdoc/>
    public async Task<IOperationResult> CopyLastSuccessDataTransferInfoAsync(int sourceTableId, int targetTableId, CancellationToken cToken = default)
    {
        // Fetches every finished job of the source table and keeps the one with the greatest
        // DateEnd; a null or empty result leads to NotFound.
        var resultSourceTable = (await _dataTransferJobInfoRepository
            .GetAllWhereAsync(new DataTransferJobInfoRepositoryFilter
            {
                EtlTableId = new ZaldeTec.Core.Query.Filters.PropertyFilter<int>()
                {
                    Equal = sourceTableId,
                },
                Status = new ZaldeTec.Core.Query.Filters.PropertyFilter<DataTransferJobStatus>
                {
                    Equal = DataTransferJobStatus.Finished,
                },
            }, cToken))?
            .MaxBy(x => x.DateEnd);

        if (resultSourceTable == null)
        {
            return OperationResult.NotFound();
        }
        
        // The fetched entity and each of its logs are pointed at the target table before being
        // passed to CreateAsync.
        resultSourceTable.EtlTableId = targetTableId;
        resultSourceTable.DataTransferLogs.ForEach(x =>
        {
            x.EtlTableId = targetTableId;
        });
        
        // A repository failure is returned as an error result instead of propagating.
        try
        {
            await _dataTransferJobInfoRepository.CreateAsync(resultSourceTable, cToken);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }

        return OperationResult.Success();
    }
}
