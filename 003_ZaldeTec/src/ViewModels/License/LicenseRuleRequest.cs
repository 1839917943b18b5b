using ZaldeTec.Database.Entities;
using QLicenseCore;

namespace ZaldeTec.ViewModels.License;

/// <summary>
/// Carries the input fields for a license rule: its name, description, enabled flag, BILicenseTypes
/// value and a list of SecurityFilter entries in UserFilter.
/// </summary>
public sealed class LicenseRuleRequest
{
    public string Name { get; set; }
    public string Description { get; set; }
    public bool Enable { get; set; }
    public BILicenseTypes LicenseType { get; set; }
    public List<SecurityFilter> UserFilter { get; set; }
    public bool ApplyToNewUserOnly { get; set; }
}
