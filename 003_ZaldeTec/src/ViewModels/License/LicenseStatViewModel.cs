/*
 * LicenseStatViewModel holds two LicenseStatModel count sets (left, used and blocked), one for
 * Base and one for Pro.
 */
namespace ZaldeTec.ViewModels.License;

public sealed class LicenseStatModel
{
    public int QtyLeft { get; set; }
    public int QtyUsed { get; set; }
    public int QtyBlocked { get; set; }
}

public sealed class LicenseStatViewModel
{
    public LicenseStatModel Base { get; set; }
    public LicenseStatModel Pro { get; set; }
}
