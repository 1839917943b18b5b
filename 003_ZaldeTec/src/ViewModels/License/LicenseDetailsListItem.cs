/*
 * One row of the license details list: the user, the license type, and the nullable activation,
 * end, block and last-login dates that the filter reads.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.ViewModels.License;

public sealed class LicenseDetailsListItem
{
    public string? UserId { get; set; }
    public string? User { get; set; }
    public QLicenseCore.BILicenseTypes LicenseType { get; set; }
    public DateTime? ActivateDate { get; set; }
    public DateTime? LastLoginDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? BlockedTo { get; set; }
}
