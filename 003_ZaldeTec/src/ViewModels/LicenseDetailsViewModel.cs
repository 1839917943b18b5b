/*
 * Carries a user's license type and license dates; each date is nullable, so a date that is absent
 * stays null rather than defaulting.
 */
namespace ZaldeTec.ViewModels;

public sealed class LicenseDetailsViewModel
{
    public string User { get; set; }
    public string LicenseType { get; set; }
    public DateTime? ActivateDate { get; set; }
    public DateTime? LastLoginDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? BlockedTo { get; set; }
}
