/*
 * Holds one saved filter bookmark: its owner, directory type, optional dashboard, the ids of the
 * filters it keeps, a hidden flag and audit dates. Record equality compares the filter list by
 * reference, not by its contents.
 */
namespace ZaldeTec.Repositories.RepositoryModel;

using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;

public sealed record FilterBookmarksRepositoryModel : IEntity<int>
{
    public int Id { get; set; }

    public int? DashboardId { get; set; }

    public string? DashboardName { get; set; }

    public DirectoryType Type { get; set; }

    public string OwnerId { get; set; } = null!;

    /// <summary>
    /// Starts null, so readers must handle a bookmark with no filter list.
    /// </summary>
    public List<int>? FilterIdList { get; set; } = null!;

    public string Name { get; set; } = null!;

    /// <summary>
    /// The null! initializer leaves the description null until it is set.
    /// </summary>
    public string? Description { get; set; } = null!;

    public bool IsHidden { get; set; }

    public int ApplicationId { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime DateModified { get; set; }

    public string? ModifiedBy { get; set; }
}
