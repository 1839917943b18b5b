/*
 * Plain carrier for one audit event: its time, the action as both a number and text, the acting
 * user, the object acted on, the result and a message.
 */
namespace ZaldeTec.ViewModels.Audit;

public sealed class EventAuditViewModel
{
    public DateTime ActionTime { get; set; }

    public int ActionId { get; set; }

    public string Action { get; set; }

    public string UserId { get; set; }

    public string UserName { get; set; }

    public string OperationObject { get; set; }

    public string OperationObjectName { get; set; }

    public string OperationObjectId { get; set; }

    public string OperationResult { get; set; }

    public string Message { get; set; }
}
