/*
 * Int-keyed entity record that pairs a user id string with a ticket string; both start as null!
 * until set.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record UserKerberosTicketRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public string UserId { get; set; } = null!;
    public string Ticket { get; set; } = null!;
}
