using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Logs;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Keeps size history per log storage; maxStorageSizeMb is measured in megabytes.
/// </summary>
public interface IHistoryLogStorageSizesService
{
    /// <summary>
    /// Получить (предположительное) время в которое будет достигнута максимальная вместимость для базы логов
    /// Если недостаточно данных, то вернется время через будующую полную неделю 
    /// Допустим, дата вычисления воскресенье 1.1, а дата перелета 3.1, 
    /// то будем считать, что должно достигнуть лимита вместимости через неделю - 7 дней, т.e. 10.1
    /// </summary>
    /// <param name="storageLogType">Для какого вида БД нужно узнать данные</param>
    /// <param name="maxStorageSizeMb">Максимально возможный размер, при котором вычисляется время</param>
    /// <param name="cToken"></param>
    Task<IOperationResult<DateTime>> GetPredictedOverflowStorageLogTimeAsync(
        LogStorageType storageLogType, long maxStorageSizeMb, CancellationToken cToken = default
    );

    /// <summary>
    /// Stores an already built HistoryLogStorageSize as given.
    /// </summary>
    Task CreateAsync(HistoryLogStorageSize historyLogStorageSize, CancellationToken cToken = default);

    /// <summary>
    /// Records a size point for logStorage; the caller supplies the size, so it is not read here.
    /// </summary>
    Task CreateCurrentHistoryPointAsync(LogStorage logStorage, long logStorageSize, CancellationToken cToken = default);
}
