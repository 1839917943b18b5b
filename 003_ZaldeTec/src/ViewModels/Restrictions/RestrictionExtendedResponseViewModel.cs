namespace ZaldeTec.ViewModels.Restrictions;

/// <summary>
/// Restriction with its place (application and folder) and audit fields, for the restriction
/// list and card.
/// </summary>
public sealed class RestrictionExtendedResponseViewModel : RestrictionRequestViewModel
{
    public int Id { get; set; }

    public string? ApplicationName { get; set; }

    /// <summary>
    /// Folder of the application; 0 when the application is not loaded.
    /// </summary>
    public int DirectoryId { get; set; }

    public string? DirectoryName { get; set; }

    public DateTime? DateCreated { get; set; }

    public string? CreatedBy { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }
}
