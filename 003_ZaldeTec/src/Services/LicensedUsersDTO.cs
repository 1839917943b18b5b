using QLicenseCore;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Describes a licensed user (a specific license for a specific user name)
    /// </summary>
    /// <param name="UserId">The unique user (login/domain) name for which the license is valid</param>
    /// <param name="LicenseType">The type of license applicable to the user</param>
    public sealed record LicensedUsersDTO(string UserId, BILicenseTypes LicenseType);
}
