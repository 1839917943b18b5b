/*
 * Context for by-field incremental transfers: it identifies the source dataset and the field whose
 * values drive the load, and its Mode is always ByField.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct IncrementalContextWithField : IIncrementalCombineContext
{
    public IncrementalContextWithField() { }

    public IncrementalTransferMode Mode => IncrementalTransferMode.ByField;

    public required int SourceDataSetId { get; init; }

    public required int IncrementalFieldId { get; init; }
}
