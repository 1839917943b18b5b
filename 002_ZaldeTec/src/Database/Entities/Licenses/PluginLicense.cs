/*
 * Stored plugin license implementing ILicense, with license file, UID, hash, start and end dates,
 * an optional block date, type and status.
 */
using System.ComponentModel.DataAnnotations;
using QLicenseCore;

namespace ZaldeTec.Database.Entities.Licenses;

public sealed class PluginLicense : ILicense
{
     [Key]
     public int Id { get; set; }

     public string LicenseFile { get; set; }

     public string LicenseUID { get; set; }
    
     public DateTime StartDate { get; set; }

     public DateTime EndDate { get; set; }

     public DateTime? BlockedUntil { get; set; }

     public string LicenseHash { get; set; }

     public BILicenseTypes LicenseType { get; set; }
    
     public LicenseStatus LicenseStatus { get; set; }
}
