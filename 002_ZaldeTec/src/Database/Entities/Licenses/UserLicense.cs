/*
 * User license implementing ILicense, with the same file, UID, hash, dates, type and status as a
 * plugin license, plus a name, owner id, reference record and activation history.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.Identity;
using QLicenseCore;

namespace ZaldeTec.Database.Entities.Licenses;

public sealed class UserLicense : ILicense
{
    [Key]
    public int Id { get; set; }

    public string Name { get; set; }

    public string LicenseFile { get; set; }

    public string LicenseUID { get; set; }
    
    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }
    
    public DateTime? BlockedUntil { get; set; }

    public string LicenseHash { get; set; }

    public BILicenseTypes LicenseType { get; set; }
    
    public LicenseStatus LicenseStatus { get; set; }
    
    public string OwnerId { get; set; }

    public UserLicenseReference UserLicenseReference { get; set; }
    
    public List<UserLicenseActivationHistory> UserLicenseActivationHistories { get; set; }

    /// <summary>
    /// Defaults to false, so a new license keeps this off until it is set.
    /// </summary>
    public bool SpecialGraphEnabled { get; set; } = false;
}
