/*
 * Times one database query from construction to disposal and writes a single log entry with the
 * UTC start time, query text, database name and elapsed time. Callers must set DatabaseName and
 * Exception before Dispose, because both are read only there.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.Infrastructure.Helpers;

public sealed class QueryLogger : IDisposable
{
    private readonly ILogger _logger;

    private readonly string _query;

    /// <summary>
    /// The clock starts in the constructor and stops in Dispose, so the elapsed time covers
    /// everything done inside the using scope.
    /// </summary>
    private readonly Stopwatch _sw = new Stopwatch();

    private readonly DateTime _startDateTime;

    private const string TEMPLATE = "Execute query\nStarted at {StartDateTime}\nQuery: {Query}\nDatabase: {DatabaseName}\nElapsed time: {Elapsed}\nException:";

    public string DatabaseName { get; set; }

    public Exception Exception { get; set; }

    public QueryLogger(ILogger logger, string query)
    {
        _logger = logger;
        _query = query;
        _startDateTime = DateTime.UtcNow;
        _sw.Start();
    }

    public void Dispose()
    {
        _sw.Stop();
        // If an exception was recorded, the entry is logged at Error level and carries that
        // exception; otherwise it is logged at Information level.
        var level = Exception is null ? LogLevel.Information : LogLevel.Error;
        _logger.Log(
            level,
            Exception,
            TEMPLATE,
            _startDateTime,
            _query,
            DatabaseName,
            _sw.Elapsed
        );
    }
}
