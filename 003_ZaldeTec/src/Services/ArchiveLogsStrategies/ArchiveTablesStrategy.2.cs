/*
 * Archives database audit rows older than the lifetime cutoff into a zipped CSV. Four audit tables
 * are processed in turn by ArchiveAndDeleteAsync, and all of them share one CsvWriter, so the file
 * holds their rows in call order. Each batch is read, written and flushed to the CSV, deleted and
 * committed in its own transaction. The finally block zips the export folder and deletes the
 * folder only once a zip file is present.
 */
using CsvHelper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.DatabaseContext;
using ZaldeTec.LogStorages;
using ZaldeTec.Models;
using ZaldeTec.Models.Logs;
using ZaldeTec.Services.Interfaces;
using System.IO.Compression;
using System.Text;

namespace ZaldeTec.Services.ArchiveLogsStrategies
{
	public sealed class ArchiveTablesStrategy : IArchiveLogStrategy
	{
		private readonly IStringLocalizer<LogStorage> _localizer;
		private readonly ILogger<LogStoragesService> _logger;
		private readonly IAuditService _auditService;
		private ZaldeTecDatabaseContext DatabaseContext { get; }
		private const string COLUMN_NAME = "ActionTime";
		/// <summary>
		/// Upper bound on rows read, and then deleted, per transaction.
		/// </summary>
		private const int BATCH_SIZE = 100_000;

		public ArchiveTablesStrategy(ZaldeTecDatabaseContext zaldeTecDatabaseContext, IStringLocalizer<LogStorage> localizer,
			ILogger<LogStoragesService> logger, IAuditService auditService)
		{
			DatabaseContext = zaldeTecDatabaseContext;
			_localizer = localizer;
			_logger = logger;
			_auditService = auditService;
		}

		public async Task<LogsArchivedResultModel> ArchiveLogsAsync(
			string auditRecordsDirectoryPath,
			int logsLifetimeInDays,
			CancellationToken cToken = default
		)
		{
			// The cutoff is taken in UTC and compared with ActionTime in each table.
			DateTime comparedTime = DateTime.UtcNow.AddDays(-logsLifetimeInDays);

			string directoryWithCsvFileName = "database-logs-" + $"{comparedTime:yyyy-MM-dd-HH-mm}";

			var directoryWithCsvFilePath = Path.Combine(auditRecordsDirectoryPath, directoryWithCsvFileName);

			DirectoryInfo? directoryWithCsvFile = new DirectoryInfo(directoryWithCsvFilePath);

			try
			{
				int recordsCount = 0;

				string csvFileName = Path.ChangeExtension(directoryWithCsvFileName, ".csv");
				var csvFilePath = Path.Combine(directoryWithCsvFilePath, csvFileName);

				directoryWithCsvFile.Create();

				// leaveOpen is false, so disposing the writer also closes the StreamWriter.
				// Disposal happens when the try block ends, before the finally block zips the
				// folder.
				await using CsvWriter csvWriter = new(new StreamWriter(csvFilePath, false, Encoding.UTF8), System.Globalization.CultureInfo.CurrentCulture, false);

				recordsCount += await ArchiveAndDeleteAsync(nameof(DatabaseContext.AuditRecords),
					DatabaseContext.AuditRecords.Where(x => x.ActionTime < comparedTime), csvWriter, cToken);

				recordsCount += await ArchiveAndDeleteAsync(nameof(DatabaseContext.EventAuditRecords),
					DatabaseContext.EventAuditRecords.Where(x => x.ActionTime < comparedTime), csvWriter, cToken);

				recordsCount += await ArchiveAndDeleteAsync(nameof(DatabaseContext.ApiAuditRecords),
					DatabaseContext.ApiAuditRecords.Where(x => x.ActionTime < comparedTime), csvWriter, cToken);

				recordsCount += await ArchiveAndDeleteAsync(nameof(DatabaseContext.SecurityAuditRecords),
					DatabaseContext.SecurityAuditRecords.Where(x => x.ActionTime < comparedTime), csvWriter, cToken);

				return new LogsArchivedResultModel
				{
					RecordsCount = recordsCount,
					LogsLifetime = TimeSpan.FromDays(logsLifetimeInDays),
				};
			}
			finally
			{
				if (directoryWithCsvFile is not null && directoryWithCsvFile.Exists)
				{
					try
					{
						// A zip failure is swallowed. If a zip with this name already exists,
						// creation throws, but that existing file still passes the check below.
						ZipFile.CreateFromDirectory(directoryWithCsvFilePath, Path.ChangeExtension(directoryWithCsvFilePath, ".zip"));
					}
					catch
					{
					}

					var createdZipArchive = new FileInfo(Path.ChangeExtension(directoryWithCsvFilePath, ".zip"));

					// The folder holding the CSV is deleted only when a zip exists, so the export
					// is kept if zipping failed.
					if (createdZipArchive is not null && createdZipArchive.Exists)
					{
						try
						{
							directoryWithCsvFile.Delete(true);
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Repeats batches until a query returns no rows or an exception occurs. Returns the number
		/// of rows deleted in committed batches only.
		/// </summary>
		private async Task<int> ArchiveAndDeleteAsync<T>(string tableName,
			IQueryable<T> query, CsvWriter csvWriter, CancellationToken cToken = default)
			where T : class
		{
			const int sleepBetweenBatchInMilliseconds = 300;

			const int retryCount = 10;

			async Task WriteCsv(CsvWriter csv)
			{
				await csv.FlushAsync();
			}

			int recordsDeleted = 0;
			int currentIteration = 1;
			bool exit;

			do
			{
				// Defaults to ending the loop. Only a committed batch clears this flag below, so
				// an empty batch or any caught exception stops processing of this table.
				exit = true;
				await using IDbContextTransaction transaction =
					await DatabaseContext.Database.BeginTransactionAsync(cToken);
				try
				{
					var batch = await query.Take(BATCH_SIZE).ToListAsync(cToken);

					if (batch.Any())
					{
						await csvWriter.WriteRecordsAsync(batch);
						await WriteCsv(csvWriter);

						int deletedRecordsCount;
						int retry = 0;
						// retry++ < retryCount allows one first attempt plus up to 10 retries,
						// which is 11 deletes in total. Each short attempt is logged and followed
						// by a 200 ms delay.
						do
						{
							deletedRecordsCount = await query.Take(BATCH_SIZE)
								.ExecuteDeleteAsync(cToken);

							if (deletedRecordsCount < batch.Count)
							{
								_logger.LogError($"Error while processing page {currentIteration} fetch={DateTime.Now} deletedRecordsCount={deletedRecordsCount} batch.Count={batch.Count}", batch.Count, deletedRecordsCount);
								await Task.Delay(200);
							}
						} while (deletedRecordsCount < batch.Count && retry++ < retryCount);

						// Caught below and rolled back, which ends the loop. Rows already written
						// to the CSV for this batch stay in the file.
						if (deletedRecordsCount < batch.Count)
							throw new Exception(
								"Deleted less records than expected to delete. Rollback archiving action.");

						recordsDeleted += deletedRecordsCount;

						currentIteration++;

						await transaction.CommitAsync(cToken);

						// Blocks the thread for 300 ms between committed batches.
						Thread.Sleep(sleepBetweenBatchInMilliseconds);
						// currentIteration was already incremented, so this logs the next page
						// number.
						_logger.LogDebug($"success page {currentIteration} {DateTime.Now}");

						exit = false;
					}
				}
				catch (Exception)
				{
					// Swallows every exception, including cancellation, so the caller goes on to
					// the next table with the partial count.
					await transaction.RollbackAsync(cToken);
				}
			} while (!exit);

			try
			{
				var nowDate = DateTime.UtcNow;

				// Builds a summary line that is only written to the debug log. A failure here, for
				// example in the localizer lookup, is logged and ignored.
				var resultArchiveText = $"Archive {recordsDeleted} records from {tableName}. Source={_localizer["BackgroundTasks.LogsArchivation"].Value} ArchivedDateTime={nowDate} CreatedDateTime={nowDate} SystemUserName={Sources.SystemUserName}";
				_logger.LogDebug(resultArchiveText);
			}
			catch(Exception)
			{
				_logger.LogError("Audit record add failed", recordsDeleted);
			}

			await csvWriter.FlushAsync();

			return recordsDeleted;
		}
	}
}
