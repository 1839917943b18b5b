/*
 * Like the by-field context but with a nullable Offset, and Mode is always ByFieldAndOffset;
 * because Offset is required, callers must set it explicitly, even to null.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct IncrementalContextWithFieldAndOffset : IIncrementalCombineContext
{
    public IncrementalContextWithFieldAndOffset() { }

    public IncrementalTransferMode Mode => IncrementalTransferMode.ByFieldAndOffset;

    public required int SourceDataSetId { get; init; }

    public required int IncrementalFieldId { get; init; }

    public required int? Offset { get; init; }
}
