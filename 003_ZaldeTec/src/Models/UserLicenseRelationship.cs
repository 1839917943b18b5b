/*
 * Entity linking a user id to a user license with an optional issued rule id; the obsolete
 * attribute is set as an error, so any code that uses it fails to compile.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Database.Entities.Licenses;

namespace ZaldeTec.Models;

[Obsolete("Устарела, используйте UserLicenseReference", true)]
public sealed class UserLicenseRelationship
{
    [Key]
    public int Id { get; set; }
    public string? UserId { get; set; }
    public int UserLicenseId { get; set; }
    /// <summary>
    /// Binds the UserLicense navigation to the UserLicenseId column.
    /// </summary>
    [ForeignKey(nameof(UserLicenseId))]
    public UserLicense UserLicense { get; set; }
    public int? IssuedRuleId { get; set; }
}
