namespace ZaldeTec.DTOs.DirectoriesDTOs;

/// <summary>
/// A folder as the admin page lists it. A personal folder is named after its owner.
/// </summary>
public sealed class AdminPageDirectoryDto
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public bool IsPersonal { get; set; }

    public string? OwnerId { get; set; }

    public string? OwnerName { get; set; }

    public DateTime? DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Number of applications in the folder.
    /// </summary>
    public int ApplicationCount { get; set; }
}
