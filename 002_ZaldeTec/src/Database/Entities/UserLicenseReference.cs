/*
 * Links a user to a UserLicense through foreign key and navigation pairs, with an optional
 * IssuedRuleId.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Licenses;

#pragma warning disable CS8618
namespace ZaldeTec.Database.Entities;

public sealed class UserLicenseReference
{
    [Key]
    public int Id { get; set; }

    public string UserId { get; set; }
    public ZaldeTecUser User { get; set; }


    public int UserLicenseId { get; set; }
    public UserLicense UserLicense { get; set; }


    public int? IssuedRuleId { get; set; }
}
