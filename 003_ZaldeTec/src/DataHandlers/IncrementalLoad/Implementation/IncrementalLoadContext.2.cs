/*
 * Holds per-run incremental load state. Each instance gets a fresh GUID transfer id unless one is
 * given at initialization.
 */
using ZaldeTec.Models;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation;

public sealed class IncrementalLoadContext
{
    public string UserId { get; init; }
    public string TransferId { get; init; } = Guid.NewGuid().ToString();
    public DataTransferJobInfo? CurrentTransferInfo { get; set; } = null;
    public string? DatasetDestinationSchemaName { get; init; } = null;
}
