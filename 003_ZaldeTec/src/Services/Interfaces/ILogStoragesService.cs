using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Covers size limits, current size, coming overflows and archiving for each LogStorageType.
/// </summary>
public interface ILogStoragesService
{
    /// <summary>
    /// Проверка проигнорированных, но наступающих переполнений хранилища для security-логов (Условие: ~до 7 дней)
    /// </summary>
    Task<bool> IsComingLogOverflowAsync(LogStorageType storageLogType);

    /// <summary>
    /// Получить максимальный размер хранилища для указанного типа
    /// </summary>
    /// <param name="storageLogType"></param>
    int GetMaxSize(LogStorageType storageLogType);

    /// <summary>
    /// Returns a long while GetMaxSize returns an int; bring both to the same type before
    /// comparing.
    /// </summary>
    Task<long> GetCurrentLogStorageSizeAsync(LogStorageType storageLogType);

    /// <summary>
    /// Получить хранилище по указанному типу
    /// </summary>
    /// <param name="storageLogType"></param>
    Task<IOperationResult<ILogStorage>> GetAsync(LogStorageType storageLogType, CancellationToken cancellationToken = default);

    Task ArchiveSecurityLogsAsync(LogStorageType logStorageType, CancellationToken cancellationToken = default);
}
