/*
 * Logs each EF Core reader query as one completed trace event once its data reader is being
 * disposed. ReaderExecuted stores the start time and execution duration under the command's
 * CommandId. DataReaderDisposing then removes that record, adds the time the reader stayed open,
 * and builds a log holding the SQL text and formatted parameters, which goes to the trace events
 * logger. A disposal with no stored record is not logged. The async execution hook reuses the sync
 * one.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using ZaldeTec.Core.QueryLogs;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text;

namespace ZaldeTec.Database.DbContext.Interceptors
{
    public sealed class QueryLoggingInterceptor : IDbCommandInterceptor
    {
        private ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
        private const string NULL_ALIAS = "null";
        private const string EMPTY_ALIAS = "empty";
        /// <summary>
        /// Reader time at or below this many milliseconds drops the separate duration detail from
        /// the log.
        /// </summary>
        private const int READER_DURATION_DETAILS_THRESHOLD_MS = 10;

        /// <summary>
        /// Each record lives from ReaderExecuted until DataReaderDisposing for the same CommandId.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ReaderExecutionInfo> _readerExecutions;

        public QueryLoggingInterceptor(ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            _traceEventsLogger = traceEventsLogger;

            _readerExecutions = new();
        }

        public DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
        {
            // The indexer overwrites any earlier record for the same CommandId, and the start time
            // is converted to local time.
            _readerExecutions[eventData.CommandId] = new ReaderExecutionInfo(
                                                         eventData.StartTime.LocalDateTime,
                                                         eventData.Duration);

            return result;
        }

        public InterceptionResult DataReaderDisposing(DbCommand command, DataReaderDisposingEventData eventData, InterceptionResult result)
        {
            if (!_readerExecutions.TryRemove(eventData.CommandId, out var readerExecutionInfo))
            {
                return result;
            }

            // Total duration is execution time plus reader time, e.g. 5 ms + 20 ms = 25 ms.
            var executionDuration = readerExecutionInfo.ExecutionDuration + eventData.Duration;
            var readerDurationForLogging = GetTimeToReaderDurationForLogging(readerExecutionInfo.ExecutionDuration, eventData.Duration);

            var log = new CompletedTraceEventsLog(
                "Executed sql-query from ef core",
                readerExecutionInfo.StartTimestamp,
                executionDuration,
                readerDurationForLogging);

            log.AddLogInfo($"Query: {command.CommandText}");

            if (TryConvertParametersToString(command.Parameters, out var parameters))
            {
                log.AddLogInfo($"Parameters:{parameters}");
            }

            _traceEventsLogger.AddLog(log);

            return result;
        }

        /// <summary>
        /// Example: with execution 5 ms and reader 8 ms the result is null. With reader 15 ms, the
        /// 5 ms execution duration is returned.
        /// </summary>
        internal static TimeSpan? GetTimeToReaderDurationForLogging(TimeSpan executionDuration, TimeSpan readerDuration)
        {
            var durationForLogging = (TimeSpan?)executionDuration;
            if (readerDuration <= TimeSpan.FromMilliseconds(READER_DURATION_DETAILS_THRESHOLD_MS))
            {
                durationForLogging = null;
            }

            return durationForLogging;
        }

        private static bool TryConvertParametersToString(DbParameterCollection dbParameters, out string? parameters)
        {
            var parametersIsNotNull = false;

            parameters = null;

            if (dbParameters is not null && dbParameters.Count > 0)
            {
                parametersIsNotNull = true;

                var parametersBuilder = new StringBuilder();

                foreach (var dbParameter in dbParameters.OfType<DbParameter>())
                {
                    string finalParameterValueAsString;

                    switch (dbParameter.DbType)
                    {
                        case DbType.String:
                        case DbType.AnsiString:
                        case DbType.AnsiStringFixedLength:
                        case DbType.StringFixedLength:
                        {
                            finalParameterValueAsString = ConvertSingleParameterToString(dbParameter);
                            break;
                        }

                        // Only Object-typed parameters get list formatting, e.g. an int list
                        // becomes "[1, 2, 3]".
                        case DbType.Object:
                        {
                            if (dbParameter.Value is IEnumerable enumerable)
                            {
                                finalParameterValueAsString = ConvertEnumerableToString(enumerable);
                            }
                            else
                            {
                                finalParameterValueAsString = ConvertSingleParameterToString(dbParameter);
                            }

                            break;
                        }

                        default:
                        {
                            finalParameterValueAsString = ConvertSingleParameterToString(dbParameter);
                            break;
                        }
                    }

                    parametersBuilder.Append($" {dbParameter.ParameterName}={finalParameterValueAsString};");
                }

                parameters = parametersBuilder.ToString();
            }

            return parametersIsNotNull;
        }

        private static string ConvertSingleParameterToString(DbParameter parameter)
        {
            var valueIsString = parameter.DbType is DbType.AnsiString
                                                 or DbType.AnsiStringFixedLength
                                                 or DbType.String
                                                 or DbType.StringFixedLength;

            // String types are quoted or replaced by an alias. Every other type uses its ToString,
            // or "null" when the value is null.
            return !valueIsString
                ? ConvertNullableValueToString(parameter.Value)
                : PrepareStringValue(parameter.Value?.ToString());
        }

        private static string ConvertEnumerableToString(IEnumerable enumerable)
        {
            // Ints are joined as they are, strings go through PrepareStringValue, and any other
            // item uses its ToString, or "null" when the item is null.
            return enumerable switch
                   {
                       IEnumerable<int> integerEnumerable =>
                           ConvertEnumerableToString(integerEnumerable),

                       IEnumerable<string> stringEnumerable =>
                           ConvertEnumerableToString(stringEnumerable.Select(PrepareStringValue)),

                       _ =>
                           ConvertEnumerableToString(enumerable.Cast<object>().Select(ConvertNullableValueToString))
                   };
        }

        private static string ConvertEnumerableToString<T>(IEnumerable<T> enumerable)
        {
            // An empty sequence yields "empty". For example, 'a' followed by a null string formats
            // as "['a', null]".
            return !enumerable.Any() ? $"{EMPTY_ALIAS}" : $"[{string.Join(", ", enumerable)}]";
        }

        private static string ConvertNullableValueToString<T>(T? value) where T : class
        {
            return value?.ToString() ?? NULL_ALIAS;
        }

        private static string PrepareStringValue(string? value)
        {
            // A null value gives "null" and "" gives "empty", so the log tells them apart from the
            // quoted text "'x'".
            if (string.IsNullOrEmpty(value)) return value is null ? NULL_ALIAS : EMPTY_ALIAS;

            return $"'{value}'";
        }

        /// <summary>
        /// Holds what is known at execution time until the reader is disposed.
        /// </summary>
        private readonly record struct ReaderExecutionInfo(
            DateTime StartTimestamp,
            TimeSpan ExecutionDuration
        );

        public ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = default)
        {
            // Completes synchronously by reusing the sync hook.
            return ValueTask.FromResult(ReaderExecuted(command, eventData, result));
        }
    }
}
