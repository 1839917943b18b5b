/*
 * Trace events logger that holds HTTP request info and logs the start of a request.
 */
namespace ZaldeTec.Core.QueryLogs;

public interface IHttpRequestLogger<TLog> : ITraceEventsLogger<TLog> 
    where TLog : ITraceEventsLog
{
    HttpRequestContext RequestInfo { get; set;}

    void LogStartedRequest();
}
