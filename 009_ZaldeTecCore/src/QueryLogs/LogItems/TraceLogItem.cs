using System.Diagnostics;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.QueryLogs.LogItems;

/// <summary>
/// One node of the trace tree written to the log: a step, its timing relative to the start of
/// logging, and the steps that ran inside it.
/// </summary>
public sealed class TraceLogItem
{
    public int Step { get; init; }
    public string? Reason { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TraceLevel TraceLevel { get; init; }

    /// <summary>
    /// Rounded to whole milliseconds; this is what is serialized, Duration is ignored.
    /// </summary>
    public int DurationMs => (int)Math.Round(Duration.TotalMilliseconds);

    [JsonIgnore]
    public TimeSpan Duration { get; init; }

    public string? AdditionalInfo { get; init; }

    public TimeSpan StartOffset { get; init; }

    [JsonPropertyName("substepsTracing")]
    public List<TraceLogItem> SubTraceLogs { get; init; } = [];
}
