/*
 * Validates a user license string and returns the parsed license info, or the default value when
 * input is missing. It checks the string against a public key loaded once from a file resource and
 * against the master record's license UID.
 */
using ZALDETEC.ExternalUserImport.AD;
using ZALDETEC.ExternalUserImport.RUCIS;
using ZaldeTec.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enumerations;
using ZaldeTec.Models.External.ExternalUsers;
using ZaldeTec.Models.Other;
using ZaldeTec.Models.User;
using ZaldeTec.Products;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.Services.Interfaces;
using QLicenseCore;
using QLicenseCore.Entities;
using QLicenseCore.Entities.Impl;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ZaldeTec.Services
{
    public sealed class UserLicenseValidator : IUserLicenseValidator
    {
        readonly byte[] _publicKey;

        public UserLicenseValidator()
        {
            // The key bytes are read once here and reused for every validation by this instance.
            _publicKey = FileResources.publicBI;
        }

        public LicenseInfo ValidateUserLicense(string license, BILicenseConfig masterLicenseUidRecord)
        {
            // A null or empty license, or a missing master record, returns default without
            // parsing, so callers must handle that result.
            if (string.IsNullOrEmpty(license) || masterLicenseUidRecord == null) return default;
            // Parsing is handed to LicenseHandler, which is given BIUserLicense as the type to
            // build and the master record's UID to check against.
            return LicenseHandler.ParseLicenseFromBASE64String(typeof(BIUserLicense), license, _publicKey, masterLicenseUidRecord.LicenseUID);
        }
    }
}
