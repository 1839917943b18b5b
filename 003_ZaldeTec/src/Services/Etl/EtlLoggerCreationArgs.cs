/*
 * Immutable bundle of reload id, running user id and dataset id that EtlLogger stamps onto every
 * log entry; the constructor rejects a null user id, but default(EtlLoggerCreationArgs) bypasses
 * that check.
 */
using System;

namespace ZaldeTec.Services.Etl;

public readonly struct EtlLoggerCreationArgs
{
    public EtlLoggerCreationArgs(Guid reloadId, string runningUserId, int datasetId)
    {
        ArgumentNullException.ThrowIfNull(runningUserId);
        
        ReloadId = reloadId;
        RunningUserId = runningUserId;
        DatasetId = datasetId;
    }
    public Guid ReloadId { get; }
        
    public string RunningUserId { get; }
        
    public int DatasetId { get; }
}
