/*
 * Entity for one audited API call: its time, action, user, target object and parameters, result,
 * message, host address and the TimeSpan it took. Every field except the key, times and action is
 * nullable.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums.LoggableActions;

namespace ZaldeTec.Database.Entities;

public sealed class ApiAuditRecord
{
    [Key]
    public int Id { get; set; }
    public DateTime ActionTime { get; set; }
    public LoggableAction Action { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? OperationObject { get; set; }
    public string? OperationObjectId { get; set; }
    public string? OperationObjectParams { get; set; }
    public string? OperationResult { get; set; }
    public TimeSpan ResponseTime { get; set; }
    public string? Message { get; set; }
    public string? HostAddress { get; set; }
}
