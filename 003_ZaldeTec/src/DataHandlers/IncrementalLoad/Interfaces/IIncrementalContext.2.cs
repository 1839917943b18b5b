/*
 * Carries the transfer Mode and the source data set id for an incremental run.
 */
using ZaldeTec.DataHandlers.Enums;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalContext
{
	IncrementalTransferMode Mode { get; }
	int SourceDataSetId { get; }
}
