/*
 * Serializable entry for one timed step with its nested substeps. JSON carries whole milliseconds
 * instead of the TimeSpan.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.QueryLogs;


public sealed class MetricsLogItem
{
    public int Step { get; init; }
    public string? Purpose { get; init; }
    /// <summary>
    /// Math.Round rounds halves to even, so 12.5 ms becomes 12.
    /// </summary>
    public int DurationMs => (int) Math.Round(Duration.TotalMilliseconds);
    
    [JsonIgnore]
    public TimeSpan Duration { get; init; }
    public string? AdditionalInfo { get; init; }

    public TimeSpan StartOffset { get; init; }

    [JsonPropertyName("substepsTracing")] 
    public LinkedList<MetricsLogItem> SubMetricsLogs { get; init; } = new();
}
