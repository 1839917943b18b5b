/*
 * Pairs a string user id with an integer dashboard id, under its own integer key.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record FavouriteDashboardsRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public string UserId { get; set; } = default!;
    public int DashboardId { get; set; }
}
