/*
 * Describes requests to create dashboard item actions as a record hierarchy in which each concrete
 * branch sets DashboardItemActionType in its constructor, so the action kind follows from the
 * record type chosen. The property keeps a public setter, so callers can still change it after
 * construction.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel;

public abstract record CreateSettingAction
{

    public DashboardItemActionType DashboardItemActionType { get; set; }
}



public abstract record CreateBookmark: CreateSettingAction
{
    protected CreateBookmark(int filterBookmarkId)
    {
        FilterBookmarkId = filterBookmarkId;
        DashboardItemActionType = DashboardItemActionType.Bookmark;
    }


    public int FilterBookmarkId { get; set; }



}





/// <summary>
/// Assigns no action type, so any subtype that does not set one keeps the enum's default value.
/// </summary>
public abstract record CreateNavigate: CreateSettingAction;




public abstract record CreateNavigateExternal: CreateNavigate
{
    public CreateNavigateExternal()
    {
        DashboardItemActionType = DashboardItemActionType.ExternalNavigate;
    }
}


public record CreateNavigateButton : CreateNavigate
{
    public CreateNavigateButton(int dashboardItemButtonViewSettingsId, int dashboardId)
    {
        DashboardItemButtonViewSettingsId = dashboardItemButtonViewSettingsId;
        DashboardItemActionType = DashboardItemActionType.Navigate;
        DashboardId = dashboardId;
    }

    public int DashboardItemButtonViewSettingsId { get; set; }

    public int DashboardId { get; set; }



}
