/*
 * Record for a stored dashboard, identified through IEntity<int>. Name and Description must be set
 * in the object initializer and cannot change afterwards.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DashboardRepositoryModel : IEntity<int>
{
    public int Id { get; set; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    /// <summary>
    /// This is init-only but not required, so it stays null unless given.
    /// </summary>
    public string Icon { get; init; } = default!;

    public bool IsPublic { get; set; }

    public string OwnerId { get; set; } = default!;

    /// <summary>
    /// Application where the Dashboard is being created
    /// </summary>
    public int ApplicationId { get; set; }

    public int SortOrder { get; set; }
}
