using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// A licence of an upload that was not accepted: its UID (null when the licence text could not be
/// read at all) and why it was refused.
/// </summary>
public class ErrorLicense
{
    public string? LicenseId { get; set; }

    public ErrorLicenseType Type { get; set; }
}
