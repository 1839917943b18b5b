namespace ZaldeTec.ViewModels.Dashboard;

/// <summary>
/// A dashboard as listed to the user, with what the user may do with it.
/// </summary>
public record DashboardViewModel
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// The icon as Base64 text.
    /// </summary>
    public string? Icon { get; set; }

    public bool IsPublic { get; set; }

    public bool CanEdit { get; set; }

    public bool CanDelete { get; set; }

    public bool IsFavorite { get; set; }

    public ResourceModifierViewModel? AccessModifiers { get; set; }

    /// <summary>
    /// External id of the application the dashboard belongs to.
    /// </summary>
    public Guid ApplicationId { get; set; }

    /// <summary>
    /// The dashboard has filter bookmarks.
    /// </summary>
    public bool HasBookmarks { get; set; }
}
