/*
 * Declares recording log storage size history points, either from a ready entity or from a
 * LogStorage plus a size, and predicting when a storage type passes a limit given in megabytes.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models.Logs;

namespace ZaldeTec.Services.Interfaces
{
   public interface IHistoryLogStorageSizesService
   {
      Task<IOperationResult<DateTime>> GetPredictedOverflowStorageLogTimeAsync(LogStorageType storageLogType, long maxStorageSizeMb);
      Task CreateAsync(HistoryLogStorageSize historyLogStorageSize, CancellationToken cancellationToken = default);
      Task CreateCurrentHistoryPointAsync(LogStorage logStorage, long logStorageSize, CancellationToken cancellationToken = default);
   }
}
