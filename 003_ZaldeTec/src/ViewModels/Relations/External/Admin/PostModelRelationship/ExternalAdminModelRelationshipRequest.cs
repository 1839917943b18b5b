/*
 * Incoming admin request body that asks for a relationship between two dataset fields. Snake_case
 * JSON names bind the ids and the relation type; the validator checks them and the mapper copies
 * them into a RelationshipViewModel.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Relations.External.Admin.PostModelRelationship;

public sealed record ExternalAdminModelRelationshipRequest
{
    [JsonPropertyName("application_id")]
    public Guid ApplicationId { get; init; }

    [JsonPropertyName("left_field_id")]
    public int LeftFieldId { get; init; }

    [JsonPropertyName("right_field_id")]
    public int RightFieldId { get; init; }

    [JsonPropertyName("relation_type")]
    public ExternalModelRelationshipType RelationType { get; init; }

    [JsonPropertyName("left_dataset_id")]
    public int LeftDataSetId { get; init; }

    [JsonPropertyName("right_dataset_id")]
    public int RightDataSetId { get; init; }

    /// <summary>
    /// Unlike every other property here, UserId carries no JsonPropertyName attribute.
    /// </summary>
    public string UserId { get; init; }
}
