/*
 * Links one user, by string id, to one dashboard marked as favourite, one row per pair.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldeTec.Database.Entities;

[Table("favourite_dashboards")]
public class FavouriteDashboard
{
    /// <summary>
    ///     PK.
    /// </summary>
    [Column("id")] public int Id { get; set; }

    [Column("dashboard_id")] public int DashboardId { get; set; }

    public Dashboard Dashboard { get; set; }

    [Column("user_id")] public string UserId { get; set; }
}
