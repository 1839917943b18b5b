using QLicenseCore;

namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// A user as the admin page lists it (for choosing owners and the like), with the user's licence
/// type.
/// </summary>
public sealed class AdminPageUserViewModel
{
    public string Id { get; set; }

    /// <summary>
    /// User name (login).
    /// </summary>
    public string Name { get; set; }

    public string? DisplayName { get; set; }

    public BILicenseTypes LicenseType { get; set; }
}
