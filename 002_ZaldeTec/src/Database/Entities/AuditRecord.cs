/*
 * Entity for one logged user action: who performed it, when it started and, optionally, when it
 * ended. It also records the section, the entity id and name, a comment and the access status of
 * the operation.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Database.Entities;

public sealed class AuditRecord
{
    [Key]
    public int Id { get; set; }
    public string UserId { get; set; }
    public string UserName { get; set; }
    public DateTime ActionTime { get; set; }
    public DateTime? ExitTime { get; set; }
    public LoggableAction Action { get; set; }
    public string Section { get; set; }
    public string EntityId { get; set; }
    public string EntityName { get; set; }
    public string Comment { get; set; }
    public StatusOperation AccessStatus { get; set; }
}
