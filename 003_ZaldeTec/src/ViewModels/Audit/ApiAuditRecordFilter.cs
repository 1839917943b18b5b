/*
 * Describes optional per-column filter criteria for audit records and turns them into predicate
 * expressions over ApiAuditRecord through the Bind extension. A caller that holds the IQueryFilter
 * can then apply those expressions to its query.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public record ApiAuditRecordFilter
  : IQueryFilter<ApiAuditRecord>
{
  public PropertyFilter<LoggableAction> Action { get; set; }

  public DateFilter ActionTime { get; set; }

  public StringFilter Message { get; set; }

  public StringFilter OperationObject { get; set;}

  public StringFilter OperationOBjectName { get; set; }

  public StringFilter OperationObjectId { get; set; }

  public StringFilter UserId { get; set; }

  public StringFilter UserName { get; set; }

  public StringFilter OperationResult { get; set; }

  public StringFilter HostAddress { get; set; }

  /// <summary>
  /// Each filter property is paired with the entity member it tests, in the order written in the
  /// callback. The returned sequence is whatever Bind builds from those pairs.
  /// </summary>
  public IEnumerable<Expression<Func<ApiAuditRecord, bool>>> GetFilters()
  {
    return this.Bind(bindings =>
    {
      bindings.Add(Action, x => x.Action);
      bindings.Add(ActionTime, x => x.ActionTime);
      bindings.Add(Message, x => x.Message);
      bindings.Add(OperationObject, x => x.OperationObject);
      bindings.Add(UserName, x => x.UserName);
      bindings.Add(OperationResult, x => x.OperationResult);
      bindings.Add(UserId, x => x.UserId);
      bindings.Add(HostAddress, x => x.HostAddress);
    });
  }
}
