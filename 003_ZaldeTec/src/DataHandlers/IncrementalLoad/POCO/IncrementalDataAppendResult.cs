/*
 * Holds the record counts before, during and after an incremental load, together with the query
 * builder that drove it, and renders them as multi-line log text. GetIncrementalResultString gets
 * the filter text from GetIncrementalConditionForLogs, which reads the builder's WHERE part and,
 * when one of its parameters is named there, appends that parameter's value as formatted by Naa.
 */
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public sealed class IncrementalDataAppendResult
{
        private readonly QueryBuilder _queryBuilder;

        public required long RecordsQtyBeforeLoading { get; init; }

        public required long IncrementRecordsQty { get; init; }

        public required long RecordsQtyAfterLoading { get; init; }

        public required QueryBuilder QueryBuilder
        {
                get => _queryBuilder;
                // A null builder is rejected at initialization, so the log methods can read
                // QueryBuilder without checking it.
                init => _queryBuilder = value ?? throw new InvalidOperationException("Query builder could not be null in incremental loading result");
        }

        public string GetIncrementalResultString()
        {
                var stringBuilder = new System.Text.StringBuilder();

                var incrementalCondition = GetIncrementalConditionForLogs();
                // When the builder has no WHERE part, the condition line is left out and only the
                // three count lines are written.
                if (!string.IsNullOrEmpty(incrementalCondition))
                        stringBuilder.Append($"Incremental condition: {incrementalCondition}").Append("\r\n");

                stringBuilder.Append($"The number of records before the incremental reloading: {RecordsQtyBeforeLoading}").Append("\r\n");
                stringBuilder.Append($"Number of increment records: {IncrementRecordsQty}").Append("\r\n");
                stringBuilder.Append($"The resulting number of records: {RecordsQtyAfterLoading}").Append("\r\n");
                return stringBuilder.ToString();
        }

        private string GetIncrementalConditionForLogs()
        {
                if (string.IsNullOrEmpty(QueryBuilder.WherePart))
                        return string.Empty;

                // Takes the first parameter whose name occurs as a substring of WherePart; for
                // example, WherePart "Id > @LastId" with LastId = 500 gives "Id > @LastId where
                // @LastId = 500".
                var incrementalQueryParameter = QueryBuilder.QueryParameters.Find(p => QueryBuilder.WherePart.Contains(p.Name));
                if (!string.IsNullOrEmpty(incrementalQueryParameter.Name))
                        return $"{QueryBuilder.WherePart} where @{incrementalQueryParameter.Name} = {Naa(incrementalQueryParameter.Value)}";

                return QueryBuilder.WherePart;
        }

        /// <summary>
        /// Null and DBNull both print as [NULL]; any other value uses its ToString.
        /// </summary>
        internal static string Naa(object? value)
                => value is null or DBNull ? "[NULL]" : value.ToString();
}
