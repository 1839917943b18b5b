using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// An action run by a button or image item. The table holds every kind (TPH, discriminator
/// DashboardItemActionType): this class is the external navigation, DashboardItemBookmarkAction
/// applies a filter bookmark, NavigationAction opens a dashboard. Each action belongs to a button
/// or to an image view settings row (CHK_Graph_Check).
/// </summary>
public class DashboardItemAction
{
    [Key]
    public int Id { get; set; }

    public DashboardItemActionType DashboardItemActionType { get; set; }

    public int? DashboardItemButtonViewSettingsId { get; set; }
    public DashboardItemButtonViewSettings? DashboardItemButtonViewSettings { get; set; }

    public int? DashboardItemImageViewSettingsId { get; set; }
    public DashboardItemImageViewSettings? DashboardItemImageViewSettings { get; set; }
}
