/*
 * A directory entry as shown among an admin page's related entities, built on RelatedEntities and
 * serialized with explicit camelCase JSON names.
 */
using System.Text.Json.Serialization;
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.ViewModels.Directory.AdminPageViewModels;

public sealed class AdminDirectoryRelatedViewModel : RelatedEntities
{
    /// <summary>
    /// Any object initializer must set Id, Name, IsPersonal and OwnerId, or it will not compile.
    /// </summary>
    [JsonPropertyName("id")]
    public required int Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("isPersonal")]
    public required bool IsPersonal { get; init; }

    [JsonPropertyName("ownerId")]
    public required string OwnerId { get; init; }

    [JsonPropertyName("ownerName")]
    public string? OwnerName { get; init; }

    /// <summary>
    /// Both dates are nullable, so an entry may have no created or modified time.
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public DateTime? DateCreated { get; init; }

    [JsonPropertyName("dateModified")]
    public DateTime? DateModified { get; init; }
}
