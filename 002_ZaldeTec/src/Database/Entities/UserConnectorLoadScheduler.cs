/*
 * Load schedule for one UserConnector, keyed by UserConnectorId, with an enable flag, an
 * expression and a time zone.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class UserConnectorLoadScheduler
{
    [Key]
    public int Id { get; set; }
    public UserConnector UserConnector { get; set; }
    public int UserConnectorId { get; set; }
    public bool IsEnabled { get; set; }
    public string? Expression { get; set; }
    public string? TimeZone { get; set; }
}
