namespace ZaldeTec.ViewModels.Users;

/// <summary>
/// A user as the user card shows it: account, roles, groups, Active Directory link, licence and
/// the last change.
/// </summary>
public sealed class UserViewModel
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Email { get; set; }

    /// <summary>
    /// Ids of the user's roles.
    /// </summary>
    public string[] Roles { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// Ids of the user's groups.
    /// </summary>
    public int[] Groups { get; set; }

    /// <summary>
    /// The user signs in through Active Directory.
    /// </summary>
    public bool IsAd { get; set; }

    /// <summary>
    /// Active Directory id of the user.
    /// </summary>
    public string? AdId { get; set; }

    /// <summary>
    /// Active Directory group the user comes from.
    /// </summary>
    public string? AdDirectory { get; set; }

    /// <summary>
    /// The display name comes from Active Directory or an LDAP connector and cannot be edited.
    /// </summary>
    public bool IsDisplayNameDisabled { get; set; }

    public DateTime? DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Type of the user's licence; null without a licence.
    /// </summary>
    public string? LicenseType { get; set; }

    /// <summary>
    /// The user has no password (signs in only through an external provider).
    /// </summary>
    public bool IsPasswordless { get; set; }
}
