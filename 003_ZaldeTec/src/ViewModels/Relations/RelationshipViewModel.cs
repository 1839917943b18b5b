/*
 * Mutable payload defining a relationship between two dataset fields of an application;
 * RelationshipViewModelValidator checks it.
 */
using ZaldeTec.Core.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Relations;

public sealed class RelationshipViewModel
{
    [JsonPropertyName("application_id")]
    public Guid ApplicationId { get; set; }

    [JsonPropertyName("left_field_id")]
    public int LeftFieldId { get; set; }

    [JsonPropertyName("right_field_id")]
    public int RightFieldId { get; set; }

    /// <summary>
    /// Not nullable, so an omitted relation_type deserializes to the enum's zero value.
    /// </summary>
    [JsonPropertyName("relation_type")]
    public ModelRelationshipType RelationType { get; set; }

    [JsonPropertyName("left_dataset_id")]
    public int LeftDataSetId { get; set; }

    [JsonPropertyName("right_dataset_id")]
    public int RightDataSetId { get; set; }

    /// <summary>
    /// Has no JsonPropertyName, unlike the other properties.
    /// </summary>
    public string? UserId { get; set; }
}
