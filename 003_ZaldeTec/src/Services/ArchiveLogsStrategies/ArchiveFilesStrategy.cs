/*
 * Archives old audit files by copying every file in the given directory created before now minus
 * the lifetime into a staging subfolder, zipping that folder beside it and then deleting the
 * originals that match the cutoff. The finally block removes the staging folder whether or not the
 * run succeeded. The work runs synchronously and is returned as a completed task. Cancellation is
 * checked only before copying and before zipping.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.LogStorages;

namespace ZaldeTec.Services.ArchiveLogsStrategies;

public sealed class ArchiveFilesStrategy : IArchiveLogStrategy
{
    public Task<LogsArchivedResultModel> ArchiveLogsAsync(string? auditRecordsDirectoryPath, int logsLifetimeInDays, CancellationToken cToken = default)
    {
        DirectoryInfo? directoryInfo = null;

        try
        {
            if (auditRecordsDirectoryPath is null)
            {
                throw new ConfigurationErrorsException($"{nameof(auditRecordsDirectoryPath)} not found");
            }

            // The cutoff moves back by the lifetime; for example, a lifetime of 30 selects files
            // created more than 30 days before now.
            DateTime comparedTime = DateTime.UtcNow.AddDays(-logsLifetimeInDays);

            string directoryToArchiveName = $"cef-logs-{comparedTime:yyyy-MM-dd-HH-mm}";
            string directoryToArchivePath = Path.Combine(auditRecordsDirectoryPath, directoryToArchiveName);
            directoryInfo = new DirectoryInfo(directoryToArchivePath);

            DirectoryInfo auditRecordsDirectoryInfo = new(auditRecordsDirectoryPath);

            // GetFiles takes one snapshot, but the Where filter is deferred, so Any, Count and the
            // copy loop each filter that same snapshot again.
            var filesToArchive = auditRecordsDirectoryInfo.GetFiles()
                                                          .Where(x => x.CreationTime < comparedTime);

            // The staging folder does not exist yet, so the finally block has nothing to remove
            // when this throws.
            if (!filesToArchive.Any())
            {
                throw new Exception("No files to archive");
            }

            int filesToArchiveCount = filesToArchive.Count();

            cToken.ThrowIfCancellationRequested();

            directoryInfo.Create();

            foreach (var file in filesToArchive)
            {
                file.CopyTo(Path.Combine(directoryToArchivePath, file.Name));
            }

            cToken.ThrowIfCancellationRequested();

            // The folder name has no dot, so ChangeExtension appends ".zip", giving
            // "cef-logs-<timestamp>.zip" next to the folder. Originals are deleted only after this
            // call succeeds, so a zip failure leaves them in place.
            ZipFile.CreateFromDirectory(directoryToArchivePath, Path.ChangeExtension(directoryToArchivePath, ".zip"));

            // The directory is listed again, so the deleted set is whatever matches the cutoff
            // now, not the copied snapshot.
            var fileToDelete = auditRecordsDirectoryInfo.GetFiles()
                                                        .Where(x => x.CreationTime < comparedTime);

            foreach (var file in fileToDelete)
            {
                file.Delete();
            }

            return Task.FromResult(new LogsArchivedResultModel()
            {
                RecordsCount = filesToArchiveCount,
                LogsLifetime = TimeSpan.FromDays(logsLifetimeInDays)
            });
        }
        finally
        {
            if (directoryInfo is not null && directoryInfo.Exists)
            {
                // Recursive delete removes the staging copies; only the zip remains.
                directoryInfo.Delete(true);
            }
        }
    }
}
