/*
 * Single entry point for archiving security audit records, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.AuditArchivingServices.Interfaces;

public interface ILogStorageOrchestrator {
    Task ArchiveSecurityAuditRecordsAsync(CancellationToken cToken = default);
}
