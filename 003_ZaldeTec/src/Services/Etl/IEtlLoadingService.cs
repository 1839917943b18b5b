/*
 * Starts full or incremental ETL transfers on behalf of a user, clears job info, and inherits the
 * data set load check.
 */
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl;

public interface IEtlLoadingService : IDataSetLoadCheckable {
    /// <summary>
    /// Identifies the table by id only, and both boolean flags default to false.
    /// </summary>
    Task StartEtlTransferAsync(int etlTableId, string userId, bool startFromCrone = false, bool etl = false, CancellationToken cToken = default);
    Task StartIncrementalEtlTransferAsync(IIncrementalContext context, bool startFromCrone, string userId, CancellationToken cToken = default);
    Task ClearDataTransferJobInfoAsync(CancellationToken cToken = default);
}
