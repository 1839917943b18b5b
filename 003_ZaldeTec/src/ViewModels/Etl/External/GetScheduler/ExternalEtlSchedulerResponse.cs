/*
 * External JSON shape of a dataset scheduler: an enabled flag, an optional cron expression, a time
 * zone, a table id and optional incremental settings.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Etl.External.GetScheduler;

public sealed record ExternalEtlSchedulerResponse
{
    public bool Enabled { get; init; }

    public string? CronExpression { get; init; }

    public string TimeZone { get; init; } = null!;

    /// <summary>
    /// Emitted under the name "datasetId". WhenWritingDefault drops the key entirely when the id is
    /// 0.
    /// </summary>
    [JsonPropertyName("datasetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int EtlTableId { get; init; }

    [JsonPropertyName("incrementalSettings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalEtlSchedulerIncrementSettingsResponse? IncrementSettings { get; init; }
}
