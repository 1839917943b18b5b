/*
 * Immutable record for the dashboard details in the external response. Explicit JSON names fix the
 * wire key of each field, and the access modifiers sit in a nested record.
 */
using System;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardDetailsResponse
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; }

    [JsonPropertyName("icon")]
    public string Icon { get; init; }

    [JsonPropertyName("isPublic")]
    public bool IsPublic { get; init; }

    [JsonPropertyName("canEdit")]
    public bool CanEdit { get; init; }

    [JsonPropertyName("canDelete")]
    public bool CanDelete { get; init; }

    [JsonPropertyName("isFavorite")]
    public bool IsFavorite { get; init; }

    /// <summary>
    /// This property has no JsonPropertyName, so its key comes from the serializer's naming policy.
    /// The whole object is left out when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardDetailsResourceModifierResponse AccessModifiers { get; init; }

    /// <summary>
    /// This key is snake_case, unlike the camelCase names of the other fields.
    /// </summary>
    [JsonPropertyName("application_id")]
    public Guid ApplicationId { get; init; }

    [JsonPropertyName("hasBookmarks")]
    public bool HasBookmarks { get; init; }
}
