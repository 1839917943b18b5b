/*
 * Carries the transfer mode and the source data set id for an incremental load.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalContext
{
    public IncrementalTransferMode Mode { get; }
    public int SourceDataSetId { get; }
}
