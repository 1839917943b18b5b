/*
 * Archives security logs for a single storage type by passing the call to the log storages
 * service.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.AuditArchivingServices.UseCases;

public class ArchiveLogsUseCase : ILogStorageUseCase
{
    private readonly ILogStoragesService _logStoragesService;

    public ArchiveLogsUseCase(
        ILogStoragesService logStoragesService,
        IAuditService auditService)
    {
        _logStoragesService = logStoragesService;
    }

    public Task ExecuteAsync(LogStorageType logStorageType)
    {
        // The service's task is returned without being awaited here, so any failure surfaces where
        // the orchestrator awaits it.
        return _logStoragesService.ArchiveSecurityLogs(logStorageType);
    }
}
