/*
 * Extends the base cron schedule record with a dataset id and optional increment settings.
 * EtlTableId is written as "datasetId" and is left out when it is 0. IncrementSettings goes
 * through IncrementSettingConverter and is left out when null.
 */
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Etl.IncrementSettings;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.ViewModels.Etl;

public sealed record DataSetSchedulerViewModel : EtlTableSchedulerViewModel
{
    [JsonPropertyName("datasetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int EtlTableId { get; init; }

    [JsonPropertyName("incrementalSettings")]
    [JsonConverter(typeof(IncrementSettingConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IIncrementSettingsViewModel? IncrementSettings { get; init; }
}
