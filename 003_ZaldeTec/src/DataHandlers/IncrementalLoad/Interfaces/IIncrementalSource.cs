/*
 * Produces streamed rows for incremental loads, each paired with the QueryBuilder that produced
 * them; the data can be requested by data set and field ids, by a whole DataSet, or by a
 * DataSetField.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalSource
{
    Task<(QueryResultStreaming queryResultStreaming, QueryBuilder resultQuery)>
        GetIncrementalStreamedDataAsync(int dataSetId, int fieldId, object? maxIncrementalFieldValue, CancellationToken cToken = default);
    Task<(QueryResultStreaming queryResultStreaming, QueryBuilder resultQuery)>
        GetIncrementalStreamedDataAsync(DataSet dataSet, CancellationToken cToken = default);
    /// <summary>
    /// Both dataSetField and maxIncrementalFieldValue may be null, and the value is typed as object
    /// so a field of any type fits.
    /// </summary>
    Task<(QueryResultStreaming queryResultStreaming, QueryBuilder resultQuery)>
        GetIncrementalStreamedDataAsync(DataSetField? dataSetField, object? maxIncrementalFieldValue, CancellationToken cToken = default);
}
