/*
 * Defines requests for creating dashboard item actions, each tied to an image or a button view
 * setting, and the stored record for an action. Each request extends a base navigate,
 * external-navigate or bookmark request and adds the id of the view setting it targets. The
 * bookmark variants pass the filter bookmark id to their base constructor.
 * DashboardItemActionRepositoryModel stores each possible reference as a nullable id next to the
 * action type.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ValueObjects;
using ZaldeTec.Repositories.CommandModel.Action;

namespace ZaldeTec.Repositories.RepositoryModel;

public record CreateNavigateImage : CreateNavigate
{
    public CreateNavigateImage(int dashboardItemImageViewSettingsId, int dashboardId)
    {
        DashboardItemImageViewSettingsId = dashboardItemImageViewSettingsId;
        DashboardId = dashboardId;
        // The action type is fixed to Navigate here, so callers only supply the image setting id
        // and the target dashboard id.
        DashboardItemActionType = DashboardItemActionType.Navigate;
    }

    public int DashboardItemImageViewSettingsId { get; set; }
    public int DashboardId { get; set; }
}

public record CreateNavigateExternalImage : CreateNavigateExternal
{
    public CreateNavigateExternalImage(int dashboardItemImageViewSettingsId)
    {
        DashboardItemImageViewSettingsId = dashboardItemImageViewSettingsId;
    }

    public int DashboardItemImageViewSettingsId { get; set; }
}

public record CreateNavigateExternalButton : CreateNavigateExternal
{
    public CreateNavigateExternalButton(int dashboardItemButtonViewSettingsId)
    {
        DashboardItemButtonViewSettingsId = dashboardItemButtonViewSettingsId;
    }

    public int DashboardItemButtonViewSettingsId { get; set; }
}

public record CreateBookmarkImage : CreateBookmark
{
    public CreateBookmarkImage(int dashboardItemImageViewSettingsId, int filterBookmarkId)
        : base(filterBookmarkId)
    {
        DashboardItemImageViewSettingsId = dashboardItemImageViewSettingsId;
    }

    public int DashboardItemImageViewSettingsId { get; set; }
}

public record CreateBookmarkButton : CreateBookmark
{
    public CreateBookmarkButton(int dashboardItemButtonViewSettingsId, int filterBookmarkId)
        : base(filterBookmarkId)
    {
        DashboardItemButtonViewSettingsId = dashboardItemButtonViewSettingsId;
    }

    public int DashboardItemButtonViewSettingsId { get; set; }
}

public sealed record DashboardItemActionRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int ActionDashboardItemId { get; set; }
    /// <summary>
    /// These four references are nullable, so a row need not carry all of them.
    /// </summary>
    public int? DashboardItemButtonViewSettingsId { get; set; }
    public int? DashboardItemImageViewSettingsId { get; set; }
    public int? FilterBookmarkId { get; set; }
    public int? DashboardId { get; set; }
    public DashboardItemActionType DashboardItemActionType { get; set; }
}
