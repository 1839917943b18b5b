/*
 * Named connector of a UserConnectorType with an enabled flag and an optional creation date; its
 * load scheduler and the LDAP and OpenID settings rows refer to it by id.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Models.Enums;

#pragma warning disable CS8618 // Non-nullable property must contain a non-null value when exiting constructor.
namespace ZaldeTec.Database.Entities;

public sealed class UserConnector
{
    [Key]
    public int Id { get; set; }
    [Required]
    public required string Name { get; set; }
    public string? Description { get; set; }
    [Required]
    public bool IsEnabled { get; set; }
    public DateTime? DateCreated {get;set;}

    [Required]
    public UserConnectorType Type { get; set; }

    public UserConnectorLoadScheduler LoadScheduler { get; set; }
}
