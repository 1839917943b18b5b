/*
 * Record describing one dashboard item action: its type, owning item id and optional target ids.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DashboardItemActionRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int ActionDashboardItemId { get; set; }
    /// <summary>
    /// These nullable ids may all be null; this record enforces none of them.
    /// </summary>
    public int? DashboardItemButtonViewSettingsId { get; set; }
    public int? DashboardItemImageViewSettingsId { get; set; }
    public int? FilterBookmarkId { get; set; }
    public int? DashboardId { get; set; }
    public DashboardItemActionType DashboardItemActionType { get; set; }
}
