/*
 * Pairs an open incremental result stream with metadata for its driving field.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct IncrementalDataStreamContext
{
    public required IncrementalStreamingData IncrementalStream { get; init; }

    public required DataSetFieldMetaInfo DataSetFieldInfo { get; init; }
}
