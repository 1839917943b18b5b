/*
 * Wraps another logger so that failures caused by an aborted HTTP request are logged differently.
 * Each Log call reads the current request's abort token through the accessor and classifies the
 * exception with SkipExceptionsHelper. Only when both say cancelled is the entry rerouted. If the
 * state holds a finished request-details item, that item is changed to cancelled and the entry is
 * logged at Information without the exception. Otherwise the configured cancelled level is used,
 * and None drops the entry. IsEnabled and BeginScope pass straight through.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs.LogItems;
using ZaldeTec.NLog.Helpers;
using System.Diagnostics.CodeAnalysis;

namespace ZaldeTec.NLog
{
    public class HttpCancellableLogger : ILogger
    {
        private const string TRACE_EVENTS_INFO_KEY = "TraceEventsInfo";
        private const string FINISHED_STATUS = "Finished";
        private const string CANCELLED_STATUS = "Cancelled";

        protected ILogger _logger;
        protected IHttpContextAccessor _accessor;
        protected IOptions<LoggingSettings> _loggingSettings;

        public HttpCancellableLogger(ILogger logger, IHttpContextAccessor accessor, IOptions<LoggingSettings> loggingSettings)
        {
            ArgumentNullException.ThrowIfNull(logger, nameof(logger));
            ArgumentNullException.ThrowIfNull(accessor, nameof(accessor));
            ArgumentNullException.ThrowIfNull(loggingSettings, nameof(loggingSettings));

            _logger = logger;
            _accessor = accessor;
            _loggingSettings = loggingSettings;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // This is false when there is no current HttpContext, such as logging outside a
            // request, so those entries take the pass-through branch.
            bool isHttpCancelled = _accessor.HttpContext?.RequestAborted.IsCancellationRequested == true;
            bool isCancelled = SkipExceptionsHelper.IgnoreAsCancelledOperation(exception);

            // Because of short-circuiting, TryReplaceFinishedWithCancelled runs only when both
            // flags are true, so state is changed only for cancelled requests.
            if (isHttpCancelled && isCancelled && TryReplaceFinishedWithCancelled(state))
            {
                // The caller's logLevel and exception are both discarded here; the item's new
                // Cancelled status carries the meaning instead.
                _logger.Log(LogLevel.Information, eventId, state, null, formatter);
            }
            else if (isHttpCancelled && isCancelled)
            {
                // This branch is reached when the state has no finished request-details item under
                // the trace key.
                var logLevelToUse = _loggingSettings.Value.CancelledHttpLogLevel;

                if (logLevelToUse != LogLevel.None)
                {
                    _logger.Log(logLevelToUse, eventId, state, exception, formatter);
                }
            }
            else
            {
                _logger.Log(logLevel, eventId, state, exception, formatter);
            }
        }

        private static bool TryReplaceFinishedWithCancelled<TState>(TState state)
        {
            // Structured state is scanned for key/value pairs; state that is not enumerable cannot
            // carry the item.
            if (state is not System.Collections.IEnumerable list)
            {
                return false;
            }

            foreach (var item in list)
            {
                if (item is KeyValuePair<string, object> kvPair)
                {
                    // The scan stops at the first pair that was replaced, so at most one item is
                    // changed per call.
                    if (TryReplaceFinishedWithCancelled(kvPair.Key, kvPair.Value))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool TryReplaceFinishedWithCancelled(string key, object value)
        {
            if (!string.Equals(key, TRACE_EVENTS_INFO_KEY, StringComparison.Ordinal) || value is not HttpRequestDetailsLogItem logItem)
            {
                return false;
            }

            if (!string.Equals(logItem.Status, FINISHED_STATUS, StringComparison.Ordinal))
            {
                return false;
            }

            // This changes the log item object itself, so every holder of the same instance sees
            // Cancelled from now on.
            logItem.Status = CANCELLED_STATUS;

            return true;
        }

        /// <summary>
        /// This reports the inner logger's setting for the caller's level, even though Log may
        /// write at a different level.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            return _logger.IsEnabled(logLevel);
        }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull
        {
            return _logger.BeginScope(state);
        }
    }
}
