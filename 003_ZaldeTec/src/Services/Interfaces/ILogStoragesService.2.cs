/*
 * Declares queries on log storage for a given LogStorageType: whether an overflow is coming, the
 * maximum size in megabytes, the current size, the ILogStorage record, and archiving of security
 * logs.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.Interfaces
{
   public interface ILogStoragesService
   {
      Task<bool> IsComingLogOverflowAsync(LogStorageType storageLogType, CancellationToken cancellationToken = default);
      /// <summary>
      /// Получить максимальный размер пространства для хранения логов(в мегабайтах).
      /// </summary>
      Task<int> GetMaxSizeAsync(LogStorageType storageLogType, CancellationToken cancellationToken = default);
      /// <summary>
      /// GetCurrentLogStorageSize is the only synchronous member of this interface.
      /// </summary>
      long GetCurrentLogStorageSize(LogStorageType storageLogType);
      Task<IOperationResult<ILogStorage>> GetAsync(LogStorageType storageLogType, CancellationToken cancellationToken = default);
      Task ArchiveSecurityLogs(LogStorageType logStorageType);
   }
}
