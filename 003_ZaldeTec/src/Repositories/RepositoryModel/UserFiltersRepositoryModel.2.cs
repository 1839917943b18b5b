/*
 * Int-keyed entity record that ties a user id string to one filter id and one application id.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record UserFiltersRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public int FilterId { get; set; }
    public int ApplicationId { get; set; }
    public string UserId { get; set; } = null!;
}
