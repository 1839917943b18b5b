/*
 * Warehouse side of an incremental load: GetMaxIncrementalFieldValueAsync reads the current
 * maximum as object, which matches the object parameter that IIncrementalSource takes, and the
 * append and replace methods write a streamed result into the data set.
 * ReplaceIncrementalDataStreamAsync also takes the increment field name, the start value and its
 * DataSetFieldDataType, because an object value alone carries no column type.
 * GetLastOrderIndexColumnIncrementalInfoAsync returns the last order index together with its
 * column name as a tuple.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalTarget
{
	Task<object> GetMaxIncrementalFieldValueAsync(int dataSetId, int fieldId, CancellationToken cToken = default);
	Task<object> GetMaxIncrementalFieldValueAsync(DataSetField dataSetField, CancellationToken cToken = default);
	Task AppendIncrementalDataStreamAsync(DataSet dataSet, QueryResultStreaming queryResultStreaming, CancellationToken cToken = default);
	Task AppendIncrementalDataStreamAsync(DataSet dataSet, QueryResultStreaming queryResultStreaming, QueryBuilder resultQuery, CancellationToken cToken = default);

	Task ReplaceIncrementalDataStreamAsync(DataSet dataSet, QueryResultStreaming queryResultStreaming, QueryBuilder queryResultQuery, string incrementFieldName, object startIncrementValue, DataSetFieldDataType incrementValueType, CancellationToken cToken = default);
	Task<(long orderIndex, string orderIndexColumnName)> GetLastOrderIndexColumnIncrementalInfoAsync(DataSet dataSet, CancellationToken cToken = default);
}
