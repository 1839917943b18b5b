/*
 * Audit row recording an action type, the entity's name and id, optional change text, and who
 * modified it and when.
 */
namespace ZaldeTec.Database.Entities.Identity;

public sealed class UsersAuditLog
{
    public int Id { get; set; }
    public string ActionType { get; set; }
    public string EntityId { get; set; }
    public string EntityName { get; set; }
    public string? Changes { get; set; }
    public DateTime DateModified { get; set; }
    public string ModifiedBy { get; set; }
}
