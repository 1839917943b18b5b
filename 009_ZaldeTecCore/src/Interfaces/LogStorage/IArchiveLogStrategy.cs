
/*
 * Archives logs under a directory path, given a lifetime in days; cancellation is optional.
 */
namespace ZaldeTec.Core.Interfaces.LogStorage;

public interface IArchiveLogStrategy
{
    Task<LogsArchivedResultModel> ArchiveLogsAsync(string auditRecordsDirectoryPath, int logsLifetimeInDays, CancellationToken cToken = default);
}
