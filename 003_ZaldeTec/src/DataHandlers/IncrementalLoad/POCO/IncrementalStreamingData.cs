/*
 * Keeps a streamed query result together with the query builder associated with that stream.
 */
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct IncrementalStreamingData
{
    public required QueryResultStreaming ResultStreaming { get; init; }

    public required QueryBuilder StreamingQuery { get; init; }
}
