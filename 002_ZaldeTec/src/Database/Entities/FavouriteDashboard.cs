using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A dashboard a user marked as favourite; one row per user and dashboard.
/// </summary>
public class FavouriteDashboard
{
    [Key]
    public int Id { get; set; }

    public int DashboardId { get; set; }
    public Dashboard Dashboard { get; set; }

    public string UserId { get; set; }
}
