/*
 * Turns a Base64 license string into a LicenseInfo by passing it to LicenseHandler with key bytes
 * from FileResources and the UID from a stored configuration record.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.Services.Interfaces;
using QLicenseCore;

namespace ZaldeTec.Services;

public sealed class LicenseValidator : ILicenseValidator
{
    private readonly byte[] _publicKey;

    public LicenseValidator()
    {
        this._publicKey = FileResources.publicBI;
    }

    public LicenseInfo ValidateLicense(string license, BILicenseConfig masterLicenseUidRecord)
    {
        // An empty license or a missing config record returns default without calling the parser.
        if (string.IsNullOrEmpty(license) || masterLicenseUidRecord == null)
            return default;
       
        return LicenseHandler.ParseLicenseFromBASE64String([typeof(QLicenseCore.Entities.Impl.BIUserLicense)], license, this._publicKey, masterLicenseUidRecord.LicenseUID);
    }
}
