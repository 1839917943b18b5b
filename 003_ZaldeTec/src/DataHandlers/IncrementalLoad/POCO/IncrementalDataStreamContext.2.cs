/*
 * Pairs an incremental data stream with the metadata of one dataset field.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct IncrementalDataStreamContext
{
    public required IncrementalStreamingData IncrementalStream { get; init; }
    public required DataSetFieldMetaInfo DataSetFieldInfo { get; init; }
}
