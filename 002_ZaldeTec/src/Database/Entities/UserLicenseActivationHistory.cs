/*
 * One activation period of a UserLicense for a user, with a start date and an EndDate that stays
 * null until set.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.Licenses;

#pragma warning disable CS8618
namespace ZaldeTec.Database.Entities;

public sealed class UserLicenseActivationHistory
{
    [Key]
    public int Id { get; set; }

    public int UserLicenseId { get; set; }
    public UserLicense UserLicense { get; set; }

    public string UserId { get; set; }

    public DateTime ActivationDate { get; set; }
    public DateTime? EndDate { get; set; }
}
