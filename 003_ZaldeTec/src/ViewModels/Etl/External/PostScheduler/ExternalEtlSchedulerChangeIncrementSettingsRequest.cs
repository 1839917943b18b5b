/*
 * Describes the incremental-transfer part of an external scheduler request as JSON with camelCase
 * names, leaving out the field id and offset when they are null.
 */
using System.Text.Json.Serialization;

using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Etl.External.PostScheduler;

public sealed record ExternalEtlSchedulerChangeIncrementSettingsRequest
{
    [JsonPropertyName("type")]
    public ExternalIncrementalTransferMode Type { get; init; }

    /// <summary>
    /// Set only for the field-based modes; the validator then requires a value above zero.
    /// </summary>
    [JsonPropertyName("fieldId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FieldId { get; init; }

    [JsonPropertyName("fieldOffset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FieldOffset { get; init; }
}
