/*
 * Holds an external request to change a dataset's ETL schedule, which the mapper turns into a
 * DataSetSchedulerViewModel and the validator checks.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Etl.External.PostScheduler;

public sealed record ExternalEtlSchedulerChangeRequest
{
    /// <summary>
    /// Enabled, CronExpression and TimeZone have no JsonPropertyName, so the serializer's naming
    /// policy decides their JSON names.
    /// </summary>
    public bool Enabled { get; init; }

    public string? CronExpression { get; init; } = null;

    public string? TimeZone { get; init; } = null;

    /// <summary>
    /// Written as datasetId and left out of output when it is 0, its default.
    /// </summary>
    [JsonPropertyName("datasetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int EtlTableId { get; init; } = 0;

    [JsonPropertyName("incrementalSettings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalEtlSchedulerChangeIncrementSettingsRequest? IncrementSettings { get; init; } = null;
}
