namespace ZaldeTec.Database.Entities;

/// <summary>
/// Applies a filter bookmark. Deleting the bookmark deletes the action.
/// </summary>
public class DashboardItemBookmarkAction : DashboardItemAction
{
    public int? FilterBookmarkId { get; set; }
    public FilterBookmark? FilterBookmark { get; set; }
}
