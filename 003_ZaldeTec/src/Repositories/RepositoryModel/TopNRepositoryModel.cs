/*
 * Record holding top-N settings for one dashboard item field, keyed by an int id.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record TopNRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int DashboardItemFieldId { get; set; }
    public int Count { get; set; }
    public bool MergeOther { get; set; }
    /// <summary>
    /// Nullable, and not tied to MergeOther by anything here.
    /// </summary>
    public string? OtherAlias { get; set; }
    public ConfigSortType SortType { get; set; }
}
