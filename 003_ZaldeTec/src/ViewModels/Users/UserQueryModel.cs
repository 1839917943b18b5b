/*
 * Describes one user row for queries: identity, account state, audit dates, group and directory
 * data, and connector entities from the database layer.
 */
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Users;

public sealed record UserQueryModel
{
    public string? Id { get; set; }
    public string? UserName { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public bool IsActive { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public string? ModifiedBy { get; set; }
    /// <summary>
    /// Groups are held both as one string and as a name array; nothing in this record keeps the two
    /// in step.
    /// </summary>
    public string? UserGroups { get; set; }
    public string[]? UserGroupsNames { get; set; }
    public bool IsPasswordless { get; set; }
    public bool IsAd { get; set; }
    public string? AdDirectory { get; set; }
    public string[]? AdDirectoryNames { get; set; }
    public string? AdId { get; set; }
    public string? LicenseType { get; set; }
    public string? UserConnectors { get; set; }
    /// <summary>
    /// The only member typed with a database entity; the others are plain values.
    /// </summary>
    public UserConnector[]? UserConnectorsEntities { get; set; }
    public DateTime? LastLoginDate { get; set; }
}
