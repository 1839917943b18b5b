namespace ZaldeTec.Database.Models.Enums;

/// <summary>
/// Kind of a filter bookmark. DashboardBookmark (0) is an ordinary bookmark of a dashboard, the
/// value of every bookmark saved before the column existed; Application marks the application's
/// own bookmarks, which duplication copies first; CopiedFromOriginal marks bookmarks taken over
/// from the original application, which publishing deletes; Personal marks a user's own
/// (personal-library) bookmarks, which replacing a published application does not carry over.
/// </summary>
public enum FilterBookmarkType
{
    DashboardBookmark = 0,
    Application = 1,
    CopiedFromOriginal = 2,
    Personal = 3,
}
