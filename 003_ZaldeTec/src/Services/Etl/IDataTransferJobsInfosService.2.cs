/*
 * Records data transfer job info for data sets. It writes a status entry with explicit times and a
 * comment, and marks starts triggered by a cron schedule or launched manually by a user. It also
 * copies the last successful transfer info from one table to another.
 */
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using System;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using Cronos;
using System.Threading;

namespace ZaldeTec.Services.Etl;

public interface IDataTransferJobsInfosService
{
    /// <summary>
    /// dateEnd is nullable, so an entry can be written with no end time.
    /// </summary>
    Task<DataTransferJobInfo> CreateDataSetTransferStatusAsync(DataSet dataSet,
        string userId, DataTransferJobStatus dataTransferJobStatus, DateTime dateStart,
        DateTime? dateEnd, string comment, CancellationToken cToken = default);

    Task<DataTransferJobInfo> SetStartDataTransferDueToCroneAsync(DataSet dataSet, string transferId,
        CronExpression croneExpression, CancellationToken cToken = default);

    Task<DataTransferJobInfo> SetStartManuallyEtlTransferAsync(DataSet dataSet,
        string transferId, string userId, CancellationToken cToken = default);

    /// <summary>
    /// Works on table ids and returns only an operation result, not job info.
    /// </summary>
    Task<IOperationResult> CopyLastSuccessDataTransferInfoAsync(int sourceTableId, int targetTableId,
        CancellationToken cToken = default);
}
