/*
 * Simple-mode incremental context that identifies only the source dataset; Mode is computed from
 * the type rather than stored or initialized.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct IncrementalContext : IIncrementalContext
{
    public IncrementalContext() { }

    public IncrementalTransferMode Mode => IncrementalTransferMode.Simple;

    public required int SourceDataSetId { get; init; }
}
