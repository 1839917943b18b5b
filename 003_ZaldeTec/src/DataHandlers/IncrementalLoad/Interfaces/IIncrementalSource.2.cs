/*
 * Returns a stream paired with the QueryBuilder that produced it. The overloads take either ids or
 * a field plus maxIncrementalFieldValue, typed object, while the DataSet-only overload takes no
 * maximum. The returned query matches the resultQuery parameter of the IIncrementalTarget append
 * and replace methods.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalSource
{
	Task<(QueryResultStreaming streamedResult, QueryBuilder resultQuery)> GetIncrementalStreamedDataAsync(int dataSetId, int fieldId, object maxIncrementalFieldValue, CancellationToken cToken = default);
	Task<(QueryResultStreaming streamedResult, QueryBuilder resultQuery)> GetIncrementalStreamedDataAsync(DataSet dataSet, CancellationToken cToken = default);
	Task<(QueryResultStreaming streamedResult, QueryBuilder resultQuery)> GetIncrementalStreamedDataAsync(DataSetField dataSetField, object maxIncrementalFieldValue, CancellationToken cToken = default);
}
