using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities.Admin;

/// <summary>
/// Grants one user one operation on one admin page, on behalf of an admin security rule. Deleting
/// the rule deletes its rows.
/// </summary>
[Index(nameof(UserId), nameof(AdminPageKey), nameof(AllowOperation))]
public sealed class AdminAccessRelationship
{
    [Key]
    public int Id { get; set; }

    public string UserId { get; set; }

    public AdminPageType AdminPageKey { get; set; }

    public AllowOperationType AllowOperation { get; set; }

    public int AdminSecurityRuleId { get; set; }
    public AdminSecurityRule AdminSecurityRule { get; set; }
}
