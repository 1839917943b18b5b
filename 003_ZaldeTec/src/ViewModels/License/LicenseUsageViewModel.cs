namespace ZaldeTec.ViewModels.License;

/// <summary>
/// Use of the licences of one type that end on one date.
/// </summary>
public class LicenseUsageViewModel
{
    /// <summary>
    /// Shown name of the licence type.
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// The latest start date of these licences.
    /// </summary>
    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public int? FreeLicensesCount { get; set; }

    public int? UsedLicensesCount { get; set; }

    public int? BlockedLicensesCount { get; set; }
}
