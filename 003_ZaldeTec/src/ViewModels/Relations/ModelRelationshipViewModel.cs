/*
 * Immutable record linking a field of one dataset to a field of another; the key properties use
 * snake_case JSON names, and as a record it compares by value.
 */
using ZaldeTec.Core.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Relations;

public sealed record ModelRelationshipViewModel
{
    public int Id { get; init; }

    [JsonPropertyName("left_dataset_id")]
    public int LeftDatasetId { get; init; }

    [JsonPropertyName("left_field_id")]
    public int LeftFieldId { get; init; }

    [JsonPropertyName("right_dataset_id")]
    public int RightDatasetId { get; init; }

    [JsonPropertyName("right_field_id")]
    public int RightFieldId { get; init; }

    [JsonPropertyName("relation_type")]
    public ModelRelationshipType? RelationType { get; init; }

    public bool IsSac { get; init; }
}
