/*
 * Outgoing JSON shape of one model relationship, using snake_case names. It is filled by
 * ExternalModelRelationshipResponseMapper.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Relations.External.GetModelRelationships;

public sealed record ExternalModelRelationshipResponse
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

    /// <summary>
    /// Nullable, so a relationship can be returned without any relation type.
    /// </summary>
    [JsonPropertyName("relation_type")]
    public ExternalModelRelationshipType? RelationType { get; init; }

    /// <summary>
    /// Id and IsSac have no JsonPropertyName, so their JSON names come from the serializer's
    /// naming.
    /// </summary>
    public bool IsSac { get; init; }
}
