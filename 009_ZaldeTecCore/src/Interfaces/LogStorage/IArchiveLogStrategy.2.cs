/*
 * Log archiving: given the audit records directory and a lifetime in days, it returns a
 * LogsArchivedResultModel and can be cancelled.
 */
using ZaldeTec.LogStorages;

namespace ZaldeTec.Core.Interfaces.LogStorage;

/// <summary>
/// Архивация логов
/// </summary>
public interface IArchiveLogStrategy
{
    Task<LogsArchivedResultModel> ArchiveLogsAsync(string auditRecordsDirectoryPath, int logsLifetimeInDays, CancellationToken cToken = default);
}
