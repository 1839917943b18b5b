using QLicenseCore;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Rule;

/// <summary>
/// Checks of the user filters of rule requests that several request validators share.
/// </summary>
public static class RuleRequestModelValidator
{
    /// <summary>
    /// Only filters on the licence-type attribute path are checked: each of their values must name
    /// a BILicenseTypes member. Null values pass here.
    /// </summary>
    public static bool HaveValidBILicenseTypes(List<SecurityFilter> filters)
    {
        return filters.All(filter => filter.Attribute != "UserLicenseReference.UserLicense.LicenseType" ||
                                     filter.Values is null ||
                                     filter.Values.All(value => Enum.TryParse(typeof(BILicenseTypes), value, out _)));
    }
}
