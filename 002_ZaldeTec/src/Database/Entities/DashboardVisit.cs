using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// How many times a user opened a dashboard.
/// </summary>
public class DashboardVisit
{
    [Key]
    public int Id { get; set; }

    public int DashboardId { get; set; }
    public Dashboard Dashboard { get; set; }

    public string UserId { get; set; }

    public int VisitCount { get; set; }
}
