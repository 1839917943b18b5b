/*
 * Holds one sort direction per audit-record column and turns them into PropertySort entries
 * through the Bind extension. Each entry pairs a direction with a key selector on ApiAuditRecord.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public record ApiAuditRecordOrdering
  : IQueryOrdering<ApiAuditRecord>
{
  public SortDirection Action { get; set; }

  public SortDirection ActionTime { get; set; }

  public SortDirection Message { get; set; }

  public SortDirection OperationObject { get; set;}

  public SortDirection OperationOBjectName { get; set; }

  public SortDirection OperationObjectId { get; set; }

  public SortDirection UserId { get; set; }

  public SortDirection UserName { get; set; }

  public SortDirection OperationResult { get; set; }

  public SortDirection HostAddress { get; set; }

  public IEnumerable<PropertySort<ApiAuditRecord>> GetOrdering()
  {
    return this.Bind(bindings =>
    {
      // Action and ActionTime are sorted on their raw values, with no normalization.
      bindings.Add(Action, x => x.Action);
      bindings.Add(ActionTime, x => x.ActionTime);
      // Text keys are normalized before sorting. Empty or whitespace-only values become null and
      // all others are trimmed, so "  abc " sorts as "abc", while "" and "   " sort together with
      // null.
      bindings.Add(Message, x => string.IsNullOrWhiteSpace(x.Message) ? null : x.Message.Trim());
      bindings.Add(OperationObject, x => string.IsNullOrWhiteSpace(x.OperationObject) ? null : x.OperationObject.Trim());
      bindings.Add(UserName, x => string.IsNullOrWhiteSpace(x.UserName) ? null : x.UserName.Trim());
      bindings.Add(OperationResult, x => string.IsNullOrWhiteSpace(x.OperationResult) ? null : x.OperationResult.Trim());
      bindings.Add(UserId, x => string.IsNullOrWhiteSpace(x.UserId) ? null : x.UserId.Trim());
      bindings.Add(HostAddress, x => string.IsNullOrWhiteSpace(x.HostAddress) ? null : x.HostAddress.Trim());
    });
  }
}
