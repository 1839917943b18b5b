/*
 * Ties a user id to a UserConnector; both start as null! and must be assigned.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class UserConnectorReference
{
    [Key]
    public int Id { get; set; }
    public string UserId { get; set; } = null!;
    public UserConnector Connector { get; set; } = null!;
}
