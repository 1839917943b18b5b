/*
 * Checks a user license string against a master license config record and returns license info.
 */
using ZaldeTec.Models;
using QLicenseCore;

namespace ZaldeTec.Services.Interfaces;

public interface IUserLicenseValidator
{
    public LicenseInfo ValidateUserLicense(string license, BILicenseConfig masterLicenseUidRecord);
}
