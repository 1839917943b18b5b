using QLicenseCore;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// What an upload of a licence file or archive gave: the number of licences in it, the accepted
/// ones (counted by kind) and the refused ones.
/// </summary>
public class LicenseUploadResult
{
    /// <summary>
    /// Entries of the archive, or 1 for a single file.
    /// </summary>
    public int Total { get; set; }

    public List<ILicense> SucceededLicenses { get; set; } = new();

    public List<ErrorLicense> FailedLicenses { get; set; } = new();

    public int ProLicensesCount { get; set; }

    public int BaseLicensesCount { get; set; }

    public int CPMLicensesCount { get; set; }
}
