using System.Threading.Tasks;

namespace ZaldeTec.Services.AuditArchivingServices.Interfaces;

/// <summary>
/// This takes no arguments and no cancellation token, so the caller cannot stop a run once it is
/// started.
/// </summary>
public interface ILogStorageOrchestrator
{
    /// <summary>
    /// Архивация записей журнала
    /// </summary>
    /// <returns></returns>
    Task ArchiveSecurityAuditRecordsAsync();
}
