/*
 * Wraps a streamed query result so that each row passes through a caller's modifier as it is read,
 * and returns a new streaming result over those rows with its own copy of the field array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Infrastructure.Extensions;

public static class QueryResultStreamingExtensions
{
    public static QueryResultStreaming Apply(
        this QueryResultStreaming stream,
        Action<QueryResultStreaming, object[]> modifier)
    {
        ArgumentNullException.ThrowIfNull(stream, nameof(stream));
        ArgumentNullException.ThrowIfNull(modifier, nameof(modifier));

        // Select is lazy: the modifier runs only when the new stream is enumerated, once per row
        // on each enumeration, and it changes each row array in place before yielding that same
        // array.
        var newStream = stream.RowsDataStreaming.Select(row =>
        {
            modifier(stream, row);
            return row;
        });

        return stream.CloneWith(newStream);
    }

    private static QueryResultStreaming CloneWith(
        this QueryResultStreaming source,
        IEnumerable<object[]> newStream)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentNullException.ThrowIfNull(newStream, nameof(newStream));

        // защитная копия fieldsData — чтобы новый результат не делил массив со старым
        var length = source.FieldsData.Length;
        var clonedFieldsData = new QueryFieldData[length];
        Array.Copy(source.FieldsData, 0, clonedFieldsData, 0, length);

        return new QueryResultStreaming(clonedFieldsData, newStream);
    }
}
