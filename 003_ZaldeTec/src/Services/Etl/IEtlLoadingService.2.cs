using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using System.Threading.Tasks;
using System.Threading;

namespace ZaldeTec.Services.Etl;

/// <summary>
/// This starts full or incremental ETL reloads and also exposes the load check from
/// IDataSetLoadCheckable. startFromCrone defaults to false, so a full reload counts as not started
/// by cron unless the caller says so. The incremental variant has no default and must be told
/// explicitly.
/// </summary>
public interface IEtlLoadingService : IDataSetLoadCheckable
{
    /// <summary>
    /// Запуск Пересборки ETL
    /// </summary>
    /// <param name="etlTableId"></param>
    /// <param name="userId"></param>
    /// <param name="startFromCrone"></param>
    /// <param name="etl"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    Task StartEtlTransferAsync(
        int etlTableId, string userId, bool startFromCrone = false, bool etl = false, CancellationToken cToken = default);

    /// <summary>
    /// Запуск Пересборки ETL с инкрементальной загрузкой
    /// </summary>
    /// <param name="context">Ингормация о состоянии для инкрементальной загрузки</param>
    /// <param name="startFromCrone"></param>
    /// <param name="userId"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    Task StartIncrementalEtlTransferAsync(IIncrementalContext context, bool startFromCrone,
        string userId, CancellationToken cToken = default);

    /// <summary>
    /// This takes no table id, so it applies to transfer job info in general rather than to one
    /// table.
    /// </summary>
    Task ClearDataTransferJobInfoAsync(CancellationToken cToken = default);
}
