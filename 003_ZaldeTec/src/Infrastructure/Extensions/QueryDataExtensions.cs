/*
 * Turns a QueryData result into an ETL result with one dictionary per row, keyed by column name.
 * It also wraps the in-place trimming of string values in a trace log scope. The conversion uses
 * the caller's field list, or else builds one from the query's own field metadata, and finds each
 * field's row position by matching its alias.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Infrastructure.Extensions;

public static class QueryDataExtensions
{
    public static EtlQueryResult ToEtlQueryResult(this QueryData queryData, DataSetFieldViewModel[] inputFields = null)
    {
        // When inputFields is null, the fields copy FieldData in order, so each alias lookup finds
        // that field's own position.
        var fields = inputFields ?? queryData.FieldData.Select(s => new DataSetFieldViewModel
        {
            FieldType = s.FieldType,
            ColumnName = s.ColumnName,
            ColumnAlias = s.ColumnAlias,
            DataType = s.DataType
        }).ToArray();

        var result = new List<Dictionary<string, object>>();
        foreach (var row in queryData.QueryResult.Values)
        {
            var rowDictionary = new Dictionary<string, object>();
            for (var i = 0; i < fields.Length; i++)
            {
                // The position is found by ColumnAlias, but the key written is ColumnName. When no
                // alias matches, the index is -1 and the field is skipped. With duplicate aliases,
                // the first match wins.
                var index = queryData.FieldData.IndexOf(
                    queryData.FieldData.Find(f => f.ColumnAlias == fields[i].ColumnAlias));
                // Fields whose position is past the end of a shorter row are left out of that
                // row's dictionary. A repeated ColumnName makes Add throw.
                if (index >= 0 && index < row.Length)
                    rowDictionary.Add(fields[i].ColumnName, row[index]);
            }

            result.Add(rowDictionary);
        }

        return new EtlQueryResult
        {
            Fields = fields,
            Result = result
        };
    }

    public static void TrimStringValuesByMaxLength<TLog>(this QueryData queryData,
        ITraceEventsLogger<TLog> traceEventsLogger)
        where TLog : ITraceEventsLog
    {
        ArgumentNullException.ThrowIfNull(queryData);

        // The scope is disposed once trimming returns.
        using (traceEventsLogger.DeriveTraceEventsLogScope("Trimming string values in query result by max length"))
        {
            queryData.TrimStringValuesByMaxLength();
        }
    }
}
