/*
 * Handles the target side of incremental loading: it reads the current maximum of an incremental
 * field, appends or replaces streamed rows described by a QueryBuilder, and reports the last
 * order-index value together with its key parameter name.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalTarget
{
    /// <summary>
    /// The result is object? so it can carry a value of any field type, or null.
    /// </summary>
    Task<object?> GetMaxIncrementalFieldValueAsync(int dataSetId, int fieldId, CancellationToken cToken = default);

    Task<object?> GetMaxIncrementalFieldValueAsync(DataSetField? dataSetField, CancellationToken cToken = default);

    Task<IncrementalDataAppendResult> AppendIncrementalDataStreamAsync(DataSet dataSet,
        QueryResultStreaming queryResultStreaming, QueryBuilder resultQuery,
        CancellationToken cToken = default);

    /// <summary>
    /// Unlike the append, a replacement also takes the increment field's name, its starting value
    /// and its data type.
    /// </summary>
    Task<IncrementalDataAppendResult> ReplaceIncrementalDataStreamAsync(
        DataSet dataSet,
        QueryResultStreaming queryResultStreaming,
        QueryBuilder queryResultQuery,
        string incrementFieldName,
        object? startIncrementValue,
        DataSetFieldDataType incrementValueType,
        CancellationToken cToken = default);
    
    Task<(long currentFieldValue, string keyParameterName)> GetLastOrderIndexColumnIncrementalInfoAsync(DataSet dataSet,
        CancellationToken cToken = default);
}
