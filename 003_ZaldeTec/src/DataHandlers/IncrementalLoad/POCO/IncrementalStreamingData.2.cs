/*
 * Bundles a streaming query result with a query builder; both must be set at initialization.
 */
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct IncrementalStreamingData
{
    public required QueryResultStreaming ResultStreaming { get; init; } 
    public required QueryBuilder StreamingQuery { get; init; }
}
