/*
 * Stores one user's exploration configuration for a single dashboard item.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes.ExplorationConfigs;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record UserExplorationsRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public int DashboardItemId { get; set; }
    /// <summary>
    /// null! only silences nullable warnings, so a new instance holds null here until it is
    /// assigned.
    /// </summary>
    public DashboardItem DashboardItem { get; set; } = null!;
    public string OwnerId { get; set; } = null!;
    public Exploration ExplorationConfigs { get; set; } = null!;
}
