using System.Text.Json;

namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// What is logged about the request: its query parameters, JSON body and headers (values already
/// masked by the caller where sensitive).
/// </summary>
public sealed class HttpRequestContext
{
    public Dictionary<string, string> QueryParams { get; set; } = [];
    public JsonDocument? Body { get; set; }
    public Dictionary<string, string> Headers { get; set; } = [];
}
