/*
 * The public loader accepts any IIncrementalContext, while internal engines are typed per context
 * kind; the contravariant T lets an engine written for a base context serve derived contexts.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers.QueryParameters;

public interface IIncrementalLoader
{
    Task StartIncrementalTransferAsync(IIncrementalContext context, CancellationToken cToken = default);
}

internal interface IIncrementalLoaderEngine<in T>
    where T : IIncrementalContext
{
    Task ExecuteIncrementalTransferAsync(T incrementalContext, CancellationToken cToken = default);
}
