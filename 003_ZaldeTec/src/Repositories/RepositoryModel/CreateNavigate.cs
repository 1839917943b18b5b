using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel
{
    /// <summary>
    /// Empty base grouping navigation actions; each concrete record sets Navigate or
    /// ExternalNavigate itself.
    /// </summary>
    public abstract record CreateNavigate : CreateSettingAction
    {
    }

    public abstract record CreateNavigateExternal : CreateNavigate
    {
        /// <summary>
        /// Both external subclasses inherit ExternalNavigate from this constructor, so they set
        /// only their view settings id.
        /// </summary>
        public CreateNavigateExternal()
        {
            DashboardItemActionType = DashboardItemActionType.ExternalNavigate;
        }
    }

    /// <summary>
    /// Button and image navigation both use Navigate; they differ only in which view
    /// settings id they carry.
    /// </summary>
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

    public record CreateNavigateImage : CreateNavigate
    {
        public CreateNavigateImage(int dashboardItemImageViewSettingsId, int dashboardId)
        {
            DashboardItemImageViewSettingsId = dashboardItemImageViewSettingsId;
            DashboardId = dashboardId;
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

    /// <summary>
    /// Unlike CreateNavigateButton, this record carries no DashboardId.
    /// </summary>
    public record CreateNavigateExternalButton : CreateNavigateExternal
    {
        public CreateNavigateExternalButton(int dashboardItemButtonViewSettingsId)
        {
            DashboardItemButtonViewSettingsId = dashboardItemButtonViewSettingsId;
        }
        public int DashboardItemButtonViewSettingsId { get; set; }
    }


    /// <summary>
    /// Image bookmark record; its ApplyBookmark type comes from the base constructor.
    /// </summary>
    public record CreateBookmarkImage : CreateBookmark
    {
        public CreateBookmarkImage(int dashboardItemImageViewSettingsId, int filterBookmarkId): base(filterBookmarkId)
        {
            DashboardItemImageViewSettingsId = dashboardItemImageViewSettingsId;
        }
        public int DashboardItemImageViewSettingsId { get; set; }
    }
}
