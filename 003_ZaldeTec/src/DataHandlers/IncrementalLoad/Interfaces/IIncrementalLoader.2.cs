/*
 * A single entry point that starts an incremental transfer for any IIncrementalContext.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalLoader
{
	Task StartIncrementalTransferAsync(IIncrementalContext context, CancellationToken cToken = default);
}
