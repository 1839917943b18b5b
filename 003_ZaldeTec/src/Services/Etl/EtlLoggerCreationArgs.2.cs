/*
 * Immutable settings for one logger (reload id, running user and dataset); a null user id throws
 * ArgumentNullException at construction.
 */
using System;

namespace ZaldeTec.Services.Etl {
  public readonly struct EtlLoggerCreationArgs {
    public EtlLoggerCreationArgs(Guid reloadId, String runningUserId, Int32 datasetId) {
      ArgumentNullException.ThrowIfNull(runningUserId);
      ReloadId = reloadId;
      RunningUserId = runningUserId;
      DatasetId = datasetId;
    }

    public Guid ReloadId { get; }
    public String RunningUserId { get; }
    public Int32 DatasetId { get; }
  }
}
