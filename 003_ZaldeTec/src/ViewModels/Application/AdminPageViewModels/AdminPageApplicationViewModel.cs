namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// An application as the admin page lists it. The application owner and the folder owner are
/// separate pairs; OwnerId/OwnerName and DirectoryOwnerId/DirectoryOwnerName can differ.
/// </summary>
public sealed class AdminPageApplicationViewModel
{
    /// <summary>
    /// Public id of the application.
    /// </summary>
    public Guid ExternalId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// The application lies in a personal folder.
    /// </summary>
    public bool IsDirectoryPersonal { get; set; }

    public int DirectoryId { get; set; }

    public string DirectoryName { get; set; }

    public string OwnerId { get; set; }

    public string OwnerName { get; set; }

    public string DirectoryOwnerId { get; set; }

    public string DirectoryOwnerName { get; set; }

    public DateTime? DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public DateTime? DatePublished { get; set; }

    public bool UsedNewQueryBuilder { get; set; }
}
