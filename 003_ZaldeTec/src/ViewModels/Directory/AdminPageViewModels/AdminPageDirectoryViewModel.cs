namespace ZaldeTec.ViewModels.Directory.AdminPageViewModels;

/// <summary>
/// A folder as the admin page lists it.
/// </summary>
public sealed class AdminPageDirectoryViewModel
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
