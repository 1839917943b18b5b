/*
 * Record linking a user id string to a filter id within an application id.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record UserFiltersRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int FilterId { get; set; }
    public int ApplicationId { get; set; }
    public string UserId { get; set; } = null!;
}
