/*
 * Records the lifecycle of ETL data-transfer jobs for a table in the database.
 * UpsertDataTransferStartInfoAsync marks a load as started: it reuses the latest Scheduled or
 * InProgress record, or creates a new InProgress one. ScheduleNextEtlTransferAsync reads the
 * table's enabled load scheduler, computes the next cron occurrence and replaces the newest
 * Scheduled record with one at that time. CopyLastSuccessDataTransferInfoAsync clones the newest
 * Finished record of one table onto another through the repository. New records are built and
 * saved in a single private helper that also resolves the user name.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Implementation.DataSet;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Services.Interfaces;

using Cronos;

using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Services.Etl
{
	/// <summary>
	/// The service for working with <see cref="DataTransferJobInfo"/> of data sets
	/// </summary>
	/// <remarks>
	/// Implementation of the <see cref="IDataTransferJobsInfosService"/> interface
	/// </remarks>
	public sealed class DataTransferJobsInfosService : IDataTransferJobsInfosService
	{
		/// <summary>
		/// Fallback zone id, used when the scheduler has no TimeZone; FindSystemTimeZoneById throws
		/// if the host does not know the id.
		/// </summary>
		private const string DEFAULT_TIME_ZONE = "Europe/Moscow";

		private readonly ZaldeTecDatabaseContext _databaseContext;

		private readonly IDataTransferJobInfoRepository _dataTransferJobInfoRepository;

		private readonly IUsersService _usersService;

		private readonly ILogger<DataTransferJobsInfosService> _logger;

		/// <summary>
		/// Instantiates a new instance of the <see cref="DataTransferJobsInfosService"/>
		/// </summary>
		/// <param name="databaseContext"><see cref="ZaldeTecDatabaseContext"/> instance</param>
		/// <param name="dataTransferJobInfoRepository"><see cref="IDataTransferJobInfoRepository"/> instance</param>
		/// <param name="usersService"><see cref="IUsersService"/> instance</param>
		/// <param name="logger"><see cref="ILogger"/> instance</param>
		public DataTransferJobsInfosService(
			ZaldeTecDatabaseContext databaseContext,
			IDataTransferJobInfoRepository dataTransferJobInfoRepository,
			IUsersService usersService,
			ILogger<DataTransferJobsInfosService> logger)
		{
			_databaseContext             = databaseContext;
			_dataTransferJobInfoRepository = dataTransferJobInfoRepository;
			_usersService                  = usersService;
			_logger                        = logger;
		}

		/// <inheritdoc/>
		public async Task<DataTransferJobInfo> UpsertDataTransferStartInfoAsync(
			EtlTable etlTable,
			string userId,
			CancellationToken cToken = default
		)
		{
			ArgumentNullException.ThrowIfNull(etlTable);

			DateTime now = DateTime.UtcNow;

			// A pending (Scheduled) or running job is reused and switched to InProcess, so
			// starting a scheduled load does not add a second record. When several match, the one
			// with the latest DateStart is taken.
			DataTransferJobInfo? currentJob = await _databaseContext
				.DataTransferJobInfos
				.Where(dt => dt.EtlTableId == etlTable.Id)
				.Where(dt => dt.Status == DataTransferJobStatus.Scheduled || dt.Status == DataTransferJobStatus.InProgress)
				.OrderByDescending(dt => dt.DateStart)
				.FirstOrDefaultAsync(cToken);
			// No record to reuse, so a fresh InProgress record starts now, with no end date.
			if (currentJob is null)
			{
				return await CreateDataSetTransferStatusAsync(
					etlTable,
					userId,
					DataTransferJobStatus.InProgress,
					now,
					null,
					cToken: cToken
				);
			}

			currentJob.Status    = DataTransferJobStatus.InProgress;
			currentJob.DateStart = now; 
			currentJob.UserId    = userId; 
			// The name is resolved again because the user starting the load may differ from the
			// one who scheduled it.
			currentJob.UserName  = await _usersService.GetUserName(userId); 

			// One save persists all four changes made to the tracked entity.
			await _databaseContext.SaveChangesAsync(cToken);

			return currentJob;
		}

		/// <inheritdoc/>
		public async Task<IOperationResult> CopyLastSuccessDataTransferInfoAsync(
			int sourceTableId,
			int targetTableId,
			CancellationToken cToken = default
		)
		{
			// Every Finished record of the source table is loaded, and the newest is picked in
			// memory.
			var successDataTransfers = await _dataTransferJobInfoRepository.GetAllWhereAsync(new DataTransferJobInfoRepositoryFilter
			{
				EtlTableId = new() { Equal = sourceTableId },
				Status = new() { Equal = DataTransferJobStatus.Finished }
			}, cToken);

			// Nothing to copy gives NotFound, and nothing is written.
			if (successDataTransfers is null || successDataTransfers.Count == 0)
			{
				return OperationResult.NotFound();
			}

			// The list is non-empty here, so MaxBy returns an element and the null-forgiving
			// operator holds.
			DataTransferJobInfoRepositoryModel lastSuccessTransferInfoModel = successDataTransfers
				.MaxBy(x => x.DateEnd)!;

			// The loaded model and its logs are re-pointed at the target table, then stored
			// through CreateAsync as a new record.
			lastSuccessTransferInfoModel.EtlTableId = targetTableId;

			lastSuccessTransferInfoModel.DataTransferLogs?.ForEach(x =>
			{
				x.EtlTableId = targetTableId;
			});

			// Repository failures come back as an Error result instead of an exception.
			try
			{
				await _dataTransferJobInfoRepository.CreateAsync(lastSuccessTransferInfoModel, cToken);
			}
			catch (Exception ex) 
			{
				return OperationResult.Error(ex);
			}

			return OperationResult.Success();
		}

		/// <inheritdoc/>
		public async Task ScheduleNextEtlTransferAsync(
			EtlTable etlTable,
			string userId,
			CancellationToken cToken = default
		)
		{
			ArgumentNullException.ThrowIfNull(etlTable);

			EtlTableLoadScheduler? etlScheduler = await _databaseContext
				.EtlTableLoadSchedulers
				.FirstOrDefaultAsync(ds => ds.EtlTableId == etlTable.Id && ds.IsEnabled, cToken);

			// A table with no enabled scheduler gets no Scheduled record. When several are
			// enabled, the query has no ordering, so whichever row the database returns first is
			// used.
			if (etlScheduler is null)
			{
				return;
			}

			if (etlScheduler.CronExpression is null)
			{
				_logger.LogWarning(
					"Cron expression is empty for ETL scheduler {SchedulerId}. Next transfer not scheduled.",
					etlScheduler.Id);
				return;
			}

			// The zone decides how the cron fields are read. For example, with the UTC+3 default,
			// "0 3 * * *" yields 00:00 UTC.
			TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(etlScheduler.TimeZone ?? DEFAULT_TIME_ZONE);
			// Parse with its default format expects five fields, with no seconds field.
			CronExpression CronSchedule = CronExpression.Parse(etlScheduler.CronExpression);

			// The search starts from the current UTC time, and the occurrence comes back in UTC.
			DateTime? nextStartDate = CronSchedule.GetNextOccurrence(DateTime.UtcNow, timeZone);
			// Null means the expression has no future occurrence.
			if (nextStartDate is null)
			{
				_logger.LogWarning(
					"Cannot get next execution time for transfer job by ETL scheduler {SchedulerId}. Next transfer not scheduled.",
					etlScheduler.Id);
				return;
			}

			// Only the newest Scheduled record (highest Id) is replaced; any older Scheduled
			// records stay.
			DataTransferJobInfo? nextJobInfo = await _databaseContext
				.DataTransferJobInfos
				.Where(job => job.EtlTableId == etlTable.Id)
				.Where(job => job.Status == DataTransferJobStatus.Scheduled)
				.OrderByDescending(job => job.Id)
				.FirstOrDefaultAsync(cToken);
			if (nextJobInfo is not null)
			{
				// Remove only marks the row; the deletion is flushed by the helper's
				// SaveChangesAsync, together with the insert.
				_databaseContext.Remove(nextJobInfo);
			}

			await CreateDataSetTransferStatusAsync(
				etlTable,
				userId,
				DataTransferJobStatus.Scheduled,
				nextStartDate.Value,
				null,
				cToken: cToken
			);
		}

		/// <summary>
		/// Создаёт и сохраняет запись о формировании набора
		/// </summary>
		/// <param name="etlTable">Набор</param>
		/// <param name="userId">Идентификатор пользователя</param>
		/// <param name="dataTransferJobStatus">Статус</param>
		/// <param name="dateStart">Дата/время начала формирования</param>
		/// <param name="dateEnd">Дата/время окончания формирования</param>
		/// <param name="comment">Сообщение</param>
		/// <param name="cToken">Токен отмены задачи</param>
		/// <returns>Созданная запись о формировании</returns>
		private async Task<DataTransferJobInfo> CreateDataSetTransferStatusAsync(
			EtlTable etlTable,
			string userId,
			DataTransferJobStatus dataTransferJobStatus,
			DateTime dateStart,
			DateTime? dateEnd,
			string? comment = null,
			CancellationToken cToken = default
		)
		{
			// The user name is looked up before the entity is built, so it is stored with the
			// record.
			string userName = await _usersService.GetUserName(userId);
			var newDataTransfer = new DataTransferJobInfo
			{
				EtlTableId = etlTable.Id,
				UserId = userId,
				EtlTable = etlTable,
				UserName = userName,
				DateStart = dateStart,
				DateEnd = dateEnd,
				Status = dataTransferJobStatus,
				Comment = comment
			};

			_databaseContext.DataTransferJobInfos.Add(newDataTransfer);

			// After the save, EF Core fills in generated key values on the returned entity.
			await _databaseContext.SaveChangesAsync(cToken);

			return newDataTransfer;
		}
	}
}
