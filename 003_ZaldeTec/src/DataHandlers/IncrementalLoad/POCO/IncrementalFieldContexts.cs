/*
 * Three immutable context records, one for each incremental transfer mode: simple, by field, and
 * by field with offset. Each record reports its Mode through a computed property, so callers
 * cannot set or change it. Ids default to 0 when not set.
 */
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct IncrementalContext : IIncrementalContext
{
    public IncrementalTransferMode Mode => IncrementalTransferMode.Simple;
    public int SourceDataSetId { get; init; } = 0;
}

public readonly record struct IncrementalContextWithField : IIncrementalCombineContext
{
    public IncrementalTransferMode Mode => IncrementalTransferMode.ByField;
    public int SourceDataSetId { get; init; } = 0;
    public int IncrementalFieldId { get; init; } = 0;
}

public readonly record struct IncrementalContextWithFieldAndOffset : IIncrementalCombineContext
{
    public IncrementalTransferMode Mode => IncrementalTransferMode.ByFieldAndOffset;
    public int SourceDataSetId { get; init; } = 0;
    public int IncrementalFieldId { get; init; } = 0;
    /// <summary>
    /// Null means no offset was given. It stays distinct from an explicit 0.
    /// </summary>
    public int? Offset { get; init; } = null;
}
