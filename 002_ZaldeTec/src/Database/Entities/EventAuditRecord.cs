using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// An audit record of an action on an object (what was done, to which object, by whom, with which
/// result), beside AuditRecord and SecurityAuditRecord.
/// </summary>
public sealed class EventAuditRecord
{
    [Key]
    public int Id { get; set; }

    public string UserId { get; set; }

    public string? UserName { get; set; }

    public DateTime ActionTime { get; set; }

    public LoggableAction Action { get; set; }

    public string? OperationObject { get; set; }

    public string? OperationObjectId { get; set; }

    public string? OperationObjectName { get; set; }

    public string? OperationResult { get; set; }

    public string? Message { get; set; }
}
