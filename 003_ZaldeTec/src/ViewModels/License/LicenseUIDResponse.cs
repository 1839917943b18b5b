namespace ZaldeTec.ViewModels.License;

/// <summary>
/// Being a record, instances compare equal when all three properties match.
/// </summary>
public sealed record LicenseUIDResponse
{
    /// <summary>Encrypted License UID</summary>
    public string Uid { get; set; }
    /// <summary>Check your license can be retrieved in the first time</summary>
    public bool FirstAllowed { get; set; }
    /// <summary>CPM licensing</summary>
    public CPMStatus CpmLicense { get; set; }
}
