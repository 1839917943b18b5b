using System.ComponentModel;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// The Description differs from the member name for InvalidLicense and ExpiredLicense, which add a
/// Message suffix.
/// </summary>
public enum ErrorLicenseType
{
    /// <summary>
    /// You already have one more license!
    /// </summary>
    [Description("LicenseExistsError")]
    LicenseExistsError,

    /// <summary>
    /// Invalid license
    /// </summary>
    [Description("InvalidLicenseMessage")]
    InvalidLicense,

    /// <summary>
    /// Expired license
    /// </summary>
    [Description("ExpiredLicenseMessage")]
    ExpiredLicense,
}
