/*
 * Exports audit rows older than the lifetime cutoff from four database tables into one CSV file,
 * deletes those rows, and then zips the CSV's folder. ArchiveLogsAsync creates a timestamped
 * folder and a single CsvWriter. It passes each table's filtered query in turn to
 * ArchiveAndDeleteAsync, which reads and removes rows in batches inside one serializable
 * transaction per table and returns the count it removed. A failure in one table stops the tables
 * after it, while tables already committed stay committed. The finally block zips whatever was
 * written and deletes the folder only when the zip exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CsvHelper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.LogStorages;

namespace ZaldeTec.Services.ArchiveLogsStrategies;

public sealed class ArchiveTablesStrategy : IArchiveLogStrategy
{
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<LogStoragesService> _logger;
    private readonly IAuditService _auditService;

    private const string COLUMN_NAME = "ActionTime";
    /// <summary>
    /// Rows fetched and deleted per round trip, bounding how many entities are tracked at once.
    /// </summary>
    private const int BATCH_SIZE = 100000;

    private ZaldeTecDatabaseContext DatabaseContext
    {
        get;
    }

    public ArchiveTablesStrategy(ZaldeTecDatabaseContext zaldeTecDatabaseContext,
                                 IStringLocalizer<SharedResource> localizer,
                                 ILogger<LogStoragesService> logger,
                                 IAuditService auditService)
    {
        DatabaseContext = zaldeTecDatabaseContext;
        _localizer = localizer;
        _logger = logger;
        _auditService = auditService;
    }

    public async Task<LogsArchivedResultModel> ArchiveLogsAsync(string? auditRecordsDirectoryPath, int logsLifetimeInDays, CancellationToken cToken = default)
    {
        DateTime comparedTime = DateTime.UtcNow.AddDays(-logsLifetimeInDays);

        // The path is not checked for null here; Path.Combine throws ArgumentNullException before
        // the try block, so no cleanup runs in that case.
        string directoryWithCsvFilePath = Path.Combine(auditRecordsDirectoryPath!, "database-logs-" + comparedTime.ToString("yyyy-MM-dd-HH-mm"));

        DirectoryInfo directoryWithCsvFile = new DirectoryInfo(directoryWithCsvFilePath);

        try
        {
            int recordsCount = 0;

            // The base name has no dot, so the CSV gets the folder's name plus ".csv".
            string csvFileName = Path.ChangeExtension("database-logs-" + comparedTime.ToString("yyyy-MM-dd-HH-mm"), ".csv");
            var csvFilePath = Path.Combine(directoryWithCsvFilePath, csvFileName);

            directoryWithCsvFile.Create();
            cToken.ThrowIfCancellationRequested();

            // The writer is declared inside the try block, so it is disposed, flushing and closing
            // the file, before the finally block zips the folder. The current culture governs the
            // delimiter and the formatting of values.
            await using CsvWriter csvWriter = new(new StreamWriter(csvFilePath, false, Encoding.UTF8), CultureInfo.CurrentCulture, false);

            // Tables run in this fixed order, and each call writes its own header row into the
            // shared file before its records.
            recordsCount += await ArchiveAndDeleteAsync("AuditRecords", DatabaseContext.AuditRecords.Where(x => x.ActionTime < comparedTime), csvWriter, cToken);
            recordsCount += await ArchiveAndDeleteAsync("EventAuditRecords", DatabaseContext.EventAuditRecords.Where(x => x.ActionTime < comparedTime), csvWriter, cToken);
            recordsCount += await ArchiveAndDeleteAsync("ApiAuditRecords", DatabaseContext.ApiAuditRecords.Where(x => x.ActionTime < comparedTime), csvWriter, cToken);
            recordsCount += await ArchiveAndDeleteAsync("SecurityAuditRecords", DatabaseContext.SecurityAuditRecords.Where(x => x.ActionTime < comparedTime), csvWriter, cToken);

            return new LogsArchivedResultModel()
            {
                RecordsCount = recordsCount,
                LogsLifetime = TimeSpan.FromDays(logsLifetimeInDays)
            };
        }
        finally
        {
            if (directoryWithCsvFile is not null && directoryWithCsvFile.Exists)
            {
                try
                {
                    // This also runs after a failure, so rows from tables already committed are
                    // still packaged. Any zip error is swallowed.
                    ZipFile.CreateFromDirectory(directoryWithCsvFilePath, Path.ChangeExtension(directoryWithCsvFilePath, ".zip"));
                }
                catch
                {
                }

                // The folder is deleted only if a zip file exists at the expected path, so the CSV
                // is not lost when zipping fails.
                FileInfo? zipFile = new(Path.ChangeExtension(directoryWithCsvFilePath, ".zip"));

                if (zipFile is not null && zipFile.Exists)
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
    /// Repeats the query with Take(BATCH_SIZE), writes each batch to the CSV, then removes and
    /// saves it, so the next query returns the next rows. For example, 250000 matching rows are
    /// handled in batches of 100000, 100000 and 50000, then an empty batch ends the loop and 250000
    /// is returned. The query must come from DatabaseContext so that RemoveRange can remove the
    /// tracked entities.
    /// </summary>
    private async Task<int> ArchiveAndDeleteAsync<T>(string tableName, IQueryable<T> query, CsvWriter csvWriter, CancellationToken cToken = default) where T : class
    {
        var connection = DatabaseContext.Database.GetDbConnection();

        if (connection.State != ConnectionState.Open)
        {
            // The connection is opened only if it is not already open.
            await DatabaseContext.Database.OpenConnectionAsync(cToken);
        }

        // All batches for this table share one transaction. The CSV is not part of it, so after a
        // rollback the rows already written stay in the file while also remaining in the table.
        await using var transaction = await DatabaseContext.Database.BeginTransactionAsync(IsolationLevel.Serializable, cToken);
        try
        {
            csvWriter.WriteField("Model");
            csvWriter.WriteField("JsonParams");
            await csvWriter.NextRecordAsync();

            int totalDeleted = 0;

            List<T> lastFetched;

            while ((lastFetched = await query.Take(BATCH_SIZE).ToListAsync(cToken)).Count > 0)
            {
                await csvWriter.WriteRecordsAsync(lastFetched, cToken);

                DatabaseContext.RemoveRange(lastFetched);
                await DatabaseContext.SaveChangesAsync(cToken);

                totalDeleted += lastFetched.Count;
            }

            await transaction.CommitAsync(cToken);

            return totalDeleted;
        }
        catch (Exception exception)
        {
            await transaction.RollbackAsync(cToken);

            // A zero-count, zero-lifetime result is reported for the failed table.
            LogsArchivedResultModel logsArchived = new() { RecordsCount = 0, LogsLifetime = TimeSpan.Zero };

            await _auditService.RegisterClearLogEventAsync(_localizer["Service.LogStorageService.ClearLogDatabaseTables", tableName],
                         _localizer["Service.LogStorageService.ClearLogDatabaseAction"],
                         logsArchived,
                         StatusOperation.Exception,
                         exception.Message);

            // Rethrowing after the audit event stops ArchiveLogsAsync, so later tables are
            // skipped.
            throw;
        }
    }
}
