/*
 * Record linking an owner id to a dashboard item and its exploration configuration.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.ExplorationConfigs;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record UserExplorationsRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int DashboardItemId { get; set; }
    /// <summary>
    /// Defaulted with null!, so these are non-null only once the caller assigns them.
    /// </summary>
    public DashboardItem DashboardItem { get; set; } = null!;
    public string OwnerId { get; set; } = null!;
    public Exploration ExplorationConfigs { get; set; } = null!;
}
