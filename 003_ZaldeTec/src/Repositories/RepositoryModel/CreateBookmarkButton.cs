/*
 * Pairs a filter bookmark id, passed to the base record, with a button view settings id.
 */
namespace ZaldeTec.Repositories.RepositoryModel;

public record CreateBookmarkButton : CreateBookmark
{
    public CreateBookmarkButton(int dashboardItemButtonViewSettingsId, int filterBookmarkId) : base(filterBookmarkId)
    {
        DashboardItemButtonViewSettingsId = dashboardItemButtonViewSettingsId;
    }

    public int DashboardItemButtonViewSettingsId { get; set; }
}
