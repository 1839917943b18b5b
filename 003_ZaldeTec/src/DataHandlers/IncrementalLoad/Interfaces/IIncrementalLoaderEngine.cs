/*
 * One engine per context type; contravariant T lets an engine built for IIncrementalContext accept
 * any derived context.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

internal interface IIncrementalLoaderEngine<in T> where T : IIncrementalContext
{
	Task ExecuteIncrementalTransferAsync(T incrementalContext, CancellationToken cToken = default);
}
