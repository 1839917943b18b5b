/*
 * Flat, settable data holder for one audit entry as shown to callers, with no logic of its own;
 * ResponseTime is a TimeSpan duration.
 */
namespace ZaldeTec.ViewModels.Audit;

public sealed class ApiAuditViewModel
{
  public DateTime ActionTime { get; set; }

  public int ActionId { get; set; }

  public string Action { get; set; }

  public string UserId { get; set; }

  public string UserName { get; set; }

  public string OperationObject { get; set; }

  public string OperationObjectParams { get; set; }

  public string OperationObjectId { get; set; }

  public TimeSpan ResponseTime { get; set; }

  public string OperationResult { get; set; }

  public string Message { get; set; }

  public string HostAddress { get; set; }
}
