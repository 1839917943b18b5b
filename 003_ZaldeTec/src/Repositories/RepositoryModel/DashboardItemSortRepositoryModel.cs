/*
 * Record describing how one dashboard item field is sorted, optionally relative to another field,
 * exposed through IRepositoryModel<int>.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DashboardItemSortRepositoryModel : IRepositoryModel<int>
{
	public int Id { get; set; }

    public int DashboardItemFieldId { get; set; }

    public ConfigSortType SortType { get; set; }

    public int? TargetFieldId { get; set; }

    /// <summary>
    /// When this sort depends on another field.
    /// </summary>
    public bool IsTargetRelated { get; set; }
}
