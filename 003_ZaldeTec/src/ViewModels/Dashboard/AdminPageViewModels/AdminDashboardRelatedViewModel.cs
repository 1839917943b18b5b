/*
 * Related-entity record for the admin dashboard, serialized to JSON under the camelCase names set
 * by each attribute.
 */
using System.Text.Json.Serialization;
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.ViewModels.Dashboard.AdminPageViewModels;

public sealed class AdminDashboardRelatedViewModel : RelatedEntities
{
    /// <summary>
    /// Every required member must be set in the object initializer. Description and OwnerName are
    /// the only optional members and may stay null.
    /// </summary>
    [JsonPropertyName("id")]
    public required int Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("isPublic")]
    public required bool IsPublic { get; init; }

    [JsonPropertyName("ownerId")]
    public required string OwnerId { get; init; }

    [JsonPropertyName("ownerName")]
    public string? OwnerName { get; init; }

    [JsonPropertyName("applicationId")]
    public required int ApplicationId { get; init; }
}
