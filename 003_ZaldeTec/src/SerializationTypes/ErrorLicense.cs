using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// A licence refused at upload, and why.
/// </summary>
public sealed class ErrorLicense
{
    /// <summary>
    /// UID of the licence; null when the licence could not be read at all.
    /// </summary>
    public string? LicenseId { get; set; }

    public ErrorLicenseType Type { get; set; }
}
