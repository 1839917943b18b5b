namespace ZaldeTec.Core.QueryLogs.LogItems;

/// <summary>
/// The log entry of one request: its state ("Started", "Finished"; the NLog target may turn
/// "Finished" into "Cancelled"), the request information and the tree of trace steps.
/// </summary>
public sealed class HttpRequestDetailsLogItem
{
    public const string STARTED_STATUS = "Started";
    public const string FINISHED_STATUS = "Finished";

    public string Status { get; set; } = FINISHED_STATUS;
    public HttpRequestContext? RequestInfo { get; init; }
    public IEnumerable<TraceLogItem> TraceEvents { get; init; } = [];
    /// <summary>Live entries per tracked cache when the entry was written; null when not tracked.</summary>
    public Dictionary<string, long>? CacheStats { get; init; }
}
