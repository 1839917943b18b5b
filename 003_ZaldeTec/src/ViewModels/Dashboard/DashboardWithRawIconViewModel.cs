/*
 * Carries one dashboard's id, name, description, optional raw icon bytes and its public, edit,
 * delete and favorite flags, serialized under camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard;

public sealed record DashboardWithRawIconViewModel
{
    [JsonPropertyName("id")] public int Id { get; init; }

    [JsonPropertyName("name")] public string Name { get; init; } = null!;

    [JsonPropertyName("description")] public string Description { get; init; } = null!;

    /// <summary>
    /// Null means no icon; System.Text.Json writes a byte array as a base64 string.
    /// </summary>
    [JsonPropertyName("icon")] public byte[]? Icon { get; init; }

    [JsonPropertyName("isPublic")] public bool IsPublic { get; init; }

    [JsonPropertyName("canEdit")] public bool CanEdit { get; init; }

    [JsonPropertyName("canDelete")] public bool CanDelete { get; init; }
    
    [JsonPropertyName("isFavorite")] public bool IsFavorite { get; init; }
}
