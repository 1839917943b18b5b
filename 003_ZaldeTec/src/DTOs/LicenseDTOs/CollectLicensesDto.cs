/*
 * Sorts user ids into lists for the Analyst, Professional and Nfr license types, and exposes each
 * list plus a merged Professional-and-Nfr view.
 */
using QLicenseCore;

namespace ZaldeTec.DTOs.LicenseDTOs;

public class CollectLicensesDto
{
    private Dictionary<BILicenseTypes, List<string>> _usersDictionary;

    public CollectLicensesDto()
    {
        _usersDictionary = new Dictionary<BILicenseTypes, List<string>> {
            { BILicenseTypes.Analyst, new List<string>() },
            { BILicenseTypes.Professional, new List<string>() },
            { BILicenseTypes.Nfr, new List<string>() },
        };
    }

    public void Add(BILicenseTypes type, string userId)
    {
        if (_usersDictionary.TryGetValue(type, out var users))
        {
            users.Add(userId);
            return;
        }

        // Any other type has no key, so it throws.
        throw new NotSupportedException("This license type is not supported.");
    }

    /// <summary>
    /// Builds a new list on each read, with Professional ids first; an id found in both lists
    /// appears twice.
    /// </summary>
    public List<string> ProfessionalOrNfr =>
        _usersDictionary[BILicenseTypes.Professional]
            .Concat(_usersDictionary[BILicenseTypes.Nfr])
            .ToList();

    /// <summary>
    /// Returns the stored list itself, not a copy.
    /// </summary>
    public List<string> Analyst => _usersDictionary[BILicenseTypes.Analyst];

    public List<string> Professional =>
        _usersDictionary[BILicenseTypes.Professional];

    public List<string> Nfr => _usersDictionary[BILicenseTypes.Nfr];
}
