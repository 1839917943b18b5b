/*
 * License error kinds, each with a Description key; two keys differ from their member names.
 */
using System.ComponentModel;

namespace ZaldeTec.SerializationTypes.Enums
{
    public enum ErrorLicenseType
    {
        [Description("LicenseExistsError")]
        LicenseExistsError,
        [Description("InvalidLicenseMessage")]
        InvalidLicense,
        [Description("ExpiredLicenseMessage")]
        ExpiredLicense
    }
}
