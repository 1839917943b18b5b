/*
 * Entity storing a LicenseUID string under an integer key.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class BILicenseConfig
{
    [Key]
    public int Id { get; set; }
    public string LicenseUID { get; set; }
}
