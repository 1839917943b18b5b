/*
 * Serialized shape of incremental-transfer settings. The mode is always written as "type", while
 * "fieldId" and "fieldOffset" are left out of the JSON when null.
 */
using ZaldeTec.Core.Enums.External;

using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Etl.External.GetScheduler;

public sealed record ExternalEtlSchedulerIncrementSettingsResponse
{
    [JsonPropertyName("type")]
    public ExternalIncrementalTransferMode Type { get; init; }

    [JsonPropertyName("fieldId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FieldId { get; init; }

    [JsonPropertyName("fieldOffset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FieldOffset { get; init; }
}
