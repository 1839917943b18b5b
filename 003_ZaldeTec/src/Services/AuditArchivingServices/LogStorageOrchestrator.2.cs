/*
 * Runs every registered ILogStorageUseCase against every LogStorageType value and awaits each call
 * in turn. All use cases finish for one storage type before the next type starts. An exception
 * from any use case ends the whole run.
 */
using Hangfire;
using ZaldeTec.Core.Enums;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;

namespace ZaldeTec.Services.AuditArchivingServices;

public class LogStorageOrchestrator : ILogStorageOrchestrator
{
    private readonly IEnumerable<ILogStorageUseCase> _useCases;

    public LogStorageOrchestrator(IEnumerable<ILogStorageUseCase> useCases)
    {
        _useCases = useCases;
    }

    public async Task ArchiveSecurityAuditRecordsAsync()
    {
        foreach (var logStorageType in Enum.GetValues<LogStorageType>())
        {
            foreach (var useCase in _useCases)
            {
                await useCase.ExecuteAsync(logStorageType);
            }
        }
    }
}
