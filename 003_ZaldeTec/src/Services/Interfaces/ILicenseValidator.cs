namespace ZaldeTec.Services.Interfaces
{
    /// <summary>
    /// Checks a license string against the customer's master license setup and returns the license
    /// details as a LicenseInfo.
    /// </summary>
    public interface ILicenseValidator
    {
        /// <summary>
        /// Validates the provided license against the master license configuration.
        /// </summary>
        /// <param name="license">The license string to validate.</param>
        /// <param name="masterLicenseUidRecord">The master license configuration set up by the customer.</param>
        /// <returns>A LicenseInfo object containing the license information.</returns>
        QLicenseCore.LicenseInfo ValidateLicense(string license, ZaldeTec.Database.Entities.BILicenseConfig masterLicenseUidRecord);
    }
}
