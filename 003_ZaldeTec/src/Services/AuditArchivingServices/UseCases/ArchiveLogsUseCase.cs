/*
 * Archiving step for the log storage orchestration: it hands the archiving of security logs for
 * one storage type to the log storages service.
 */
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.AuditArchivingServices.UseCases
{
    /// <inheritdoc/>
    public class ArchiveLogsUseCase : ILogStorageUseCase
    {
        /// <summary>
        /// ExecuteAsync forwards the storage type and cancellation token to this service unchanged
        /// and returns its task.
        /// </summary>
        private readonly ILogStoragesService _logStoragesService;

        /// <summary>
        /// Constructor
        /// </summary>
        public ArchiveLogsUseCase(ILogStoragesService logStoragesService, IAuditService auditService)
        {
            _logStoragesService = logStoragesService;
        }

        /// <inheritdoc/>
        public Task ExecuteAsync(LogStorageType logStorageType, CancellationToken cToken = default) =>
            _logStoragesService.ArchiveSecurityLogsAsync(logStorageType, cToken);
    }
}
