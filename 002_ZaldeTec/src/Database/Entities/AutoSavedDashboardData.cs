/*
 * Entity holding a nullable jsonb JsonDocument for a pair of user id and dashboard id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace ZaldeTec.Database.Entities;

public sealed class AutoSavedDashboardData
{
    public int Id { get; set; }

    public string UserId { get; set; }

    public int DashboardId { get; set; }

    [Column(TypeName = "jsonb")]
    public JsonDocument? DataTyped { get; set; }
}
