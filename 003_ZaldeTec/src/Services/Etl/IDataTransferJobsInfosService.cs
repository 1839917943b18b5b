/*
 * Maintains data transfer job records for ETL tables. It records a transfer start for a table and
 * user, copies the last successful record from one table id to another, and schedules the next
 * transfer.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl;

public interface IDataTransferJobsInfosService {
    Task<DataTransferJobInfo> UpsertDataTransferStartInfoAsync(EtlTable etlTable, string userId, CancellationToken cToken = default);
    /// <summary>
    /// Identifies the source and target tables by id and reports the outcome as an
    /// IOperationResult.
    /// </summary>
    Task<IOperationResult> CopyLastSuccessDataTransferInfoAsync(int sourceTableId, int targetTableId, CancellationToken cToken = default);
    Task ScheduleNextEtlTransferAsync(EtlTable etlTable, string userId, CancellationToken cToken = default);
}
