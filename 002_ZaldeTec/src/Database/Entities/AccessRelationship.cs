using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A stored grant: the user may do AllowOperation on the resource of type Resource whose id is
/// ResourceId, on behalf of the security rule SecurityRuleId. ResourceId is text so that int and
/// Guid ids fit alike; a grant with no ResourceId covers the resource type as a whole.
/// </summary>
public sealed class AccessRelationship
{
    [Key]
    public int Id { get; set; }

    public string UserId { get; set; }

    public ResourceType Resource { get; set; }

    public string? ResourceId { get; set; }

    public AllowOperationType AllowOperation { get; set; }

    public int? SecurityRuleId { get; set; }
}
