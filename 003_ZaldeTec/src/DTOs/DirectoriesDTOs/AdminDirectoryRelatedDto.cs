using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.DTOs.DirectoriesDTOs;

/// <summary>
/// A folder with the resources connected with it, for the admin page.
/// </summary>
public sealed class AdminDirectoryRelatedDto : RelatedEntities
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public bool IsPersonal { get; set; }

    public string OwnerId { get; set; }

    /// <summary>
    /// Resolved after the folder is read; null when the owner is not found.
    /// </summary>
    public string? OwnerName { get; set; }

    public DateTime? DateCreated { get; set; }

    public DateTime? DateModified { get; set; }
}
