/*
 * Records the outcome of a license allocation: strings noted as allocation errors, and for each
 * license type the set of user ids that received it.
 */
using QLicenseCore;

namespace ZaldeTec.DTOs.LicenseDTOs;

public sealed record AllocatedLicenseDto
{
    private ISet<string> _allocationErrors = new HashSet<string>();

    private readonly Dictionary<BILicenseTypes, ISet<string>> _userLicensesByType =
        new();

    public AllocatedLicenseDto(ISet<string>? usersIdSet = null)
    {
        // A passed set becomes the error set itself, so Add also changes the caller's set.
        _allocationErrors = usersIdSet ?? _allocationErrors;
    }

    public ISet<string> AllocationErrors => _allocationErrors;

    public Dictionary<BILicenseTypes, ISet<string>> UserLicensesByType =>
        _userLicensesByType;

    public void Add(string adminUserUserName)
    {
        _allocationErrors.Add(adminUserUserName);
    }

    public void AddAllocatedLicense(string userId, BILicenseTypes currentLicenseLicenseType)
    {
        // A type with no allocated user has no key.
        if (!UserLicensesByType.TryGetValue(currentLicenseLicenseType, out var list))
        {
            list = new HashSet<string>();
            UserLicensesByType[currentLicenseLicenseType] = list;
        }

        list.Add(userId);
    }
}
