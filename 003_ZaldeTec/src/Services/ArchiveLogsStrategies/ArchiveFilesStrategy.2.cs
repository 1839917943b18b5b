/*
 * Moves audit files older than the lifetime cutoff into a zip archive beside them. It selects
 * files whose creation time precedes the cutoff, copies them into a folder named after the cutoff,
 * zips that folder, deletes the originals and returns their count with the lifetime. The finally
 * block removes the copy folder if it exists, whether or not archiving succeeded.
 */
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.DatabaseContext;
using ZaldeTec.LogStorages;
using System.Configuration;
using System.IO.Compression;

namespace ZaldeTec.Services.ArchiveLogsStrategies
{
	public sealed class ArchiveFilesStrategy : IArchiveLogStrategy
	{
		public Task<LogsArchivedResultModel> ArchiveLogsAsync(
			string auditRecordsDirectoryPath,
			int logsLifetimeInDays,
			CancellationToken cToken = default
		)
		{
			DirectoryInfo? directoryWithCsvFile = null;

			try
			{
				if (auditRecordsDirectoryPath is null)
				{
					throw new ConfigurationErrorsException($"{nameof(auditRecordsDirectoryPath)} not found");
				}

				DateTime comparedTime = DateTime.UtcNow.AddDays(-logsLifetimeInDays);

				var directoryWithCsvFileName = $"cef-logs-{comparedTime:yyyy-MM-dd-HH-mm}";

				var directoryWithCsvFilePath = Path.Combine(auditRecordsDirectoryPath, directoryWithCsvFileName);

				directoryWithCsvFile = new DirectoryInfo(directoryWithCsvFilePath);

				DirectoryInfo auditRecordsDirectory = new DirectoryInfo(auditRecordsDirectoryPath);

				// The query is deferred over one GetFiles snapshot, so Any, Count and the copy
				// loop each filter the same array again.
				var fileInfos = auditRecordsDirectory.GetFiles().Where(x => x.CreationTime < comparedTime);

				if (!fileInfos.Any())
				{
					// When nothing is old enough, callers get an exception rather than a zero
					// count.
					throw new Exception("No files to archive");
				}

				int recordsCount = fileInfos.Count();

				directoryWithCsvFile.Create();

				foreach (var fileInfo in fileInfos)
				{
					fileInfo.CopyTo(Path.Combine(directoryWithCsvFilePath, fileInfo.Name));
				}

				// The folder name has no extension, so ChangeExtension appends ".zip" and the
				// archive sits next to the folder.
				ZipFile.CreateFromDirectory(directoryWithCsvFilePath, Path.ChangeExtension(directoryWithCsvFilePath, ".zip"));

				// The directory is read again here, so deletion applies to the files present now
				// that are older than the cutoff.
				foreach (var fileInfo in auditRecordsDirectory.GetFiles().Where(x => x.CreationTime < comparedTime).ToList())
				{
					fileInfo.Delete();
				}

				return Task.FromResult(new LogsArchivedResultModel
				{
					RecordsCount = recordsCount,
					LogsLifetime = TimeSpan.FromDays(logsLifetimeInDays),

				});
			}
			finally
			{
				if (directoryWithCsvFile is not null && directoryWithCsvFile.Exists)
				{
					directoryWithCsvFile.Delete(true);
				}
			}
		}
	}
}
