/*
 * Stores top-N settings for one dashboard item field: the entry count, the sort type, a merge flag
 * and an optional alias.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record TopNRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public int DashboardItemFieldId { get; set; }
    public int Count { get; set; }
    public bool MergeOther { get; set; }
    public string? OtherAlias { get; set; }
    public ConfigSortType SortType { get; set; }
}
