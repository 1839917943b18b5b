using QLicenseCore;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Result of uploading a licence file (a single licence or a zip archive of licences): the
/// licences taken, the ones refused with the reason, and counts by licence kind.
/// </summary>
public sealed class LicenseUploadResult
{
    /// <summary>
    /// Number of licences in the upload (entries of an archive, 1 for a single file).
    /// </summary>
    public int Total { get; set; }

    public List<ILicense> SucceededLicenses { get; set; } = [];

    public List<ErrorLicense> FailedLicenses { get; set; } = [];

    /// <summary>
    /// Taken user licences of the Base type.
    /// </summary>
    public int BaseLicensesCount { get; set; }

    /// <summary>
    /// Taken user licences of any other type.
    /// </summary>
    public int ProLicensesCount { get; set; }

    /// <summary>
    /// Taken CPM (plugin) licences.
    /// </summary>
    public int CPMLicensesCount { get; set; }
}
