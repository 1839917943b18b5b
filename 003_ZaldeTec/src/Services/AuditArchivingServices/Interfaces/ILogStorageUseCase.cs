/*
 * Runs a log storage operation selected by the given LogStorageType and can be cancelled through
 * the token.
 */
using ZaldeTec.Core.Enums;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.AuditArchivingServices.Interfaces;

public interface ILogStorageUseCase {
    Task ExecuteAsync(LogStorageType logStorageType, CancellationToken cToken = default);
}
