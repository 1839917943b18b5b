/*
 * Times one query execution and logs it on disposal. Construction records the UTC start and starts
 * a stopwatch, callers set DatabaseName, DataFromChache and Exception while the query runs, and
 * Dispose writes a single structured entry.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.Helpers;

public class QueryLogger : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _query;
    private readonly bool _useChache;
    private readonly DateTime _startDateTime;

    private const string TEMPLATE =
        "Execute query\n" +
        "Started at {StartDateTime}\n" +
        "Query: {Query}\n" +
        "Database: {DatabaseName}\n" +
        "Elapsed time: {Elapsed}\n" +
        "Use chache: {UseCache}\n" +
        "Data from chache: {DataFromCache}\n" +
        "Exception: {Message}";

    public bool DataFromChache { get; set; }
    public string? DatabaseName { get; set; }
    public Exception? Exception { get; set; }

    private readonly Stopwatch _sw = new();

    public QueryLogger(ILogger logger, string query, bool useChache = false)
    {
        _logger = logger;
        _query = query;
        _useChache = useChache;
        _startDateTime = DateTime.UtcNow;
        _sw.Start();
    }

    public void Dispose()
    {
        _sw.Stop();
        // A set Exception raises the entry to Error level and supplies its message; otherwise the
        // entry is Information with a null message.
        var level = Exception == null ? LogLevel.Information : LogLevel.Error;
        _logger.Log(level, TEMPLATE, _startDateTime, _query, DatabaseName, _sw.Elapsed, _useChache, DataFromChache, Exception?.Message);
    }
}
