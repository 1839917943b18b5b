/*
 * Defines how a query over EventAuditRecord can be sorted and filtered, with one property per
 * record column. The ordering record holds a SortDirection per column, and GetOrdering pairs each
 * direction with a key selector through the Bind extension. The filter record holds a typed filter
 * per column, and GetFilters pairs each filter with the column it applies to, producing predicate
 * expressions. The selectors are written as lambdas in expression form, so the results are
 * expression trees rather than compiled delegates.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.Audit;

/// <summary>
/// Each property sets the direction for the EventAuditRecord column of the same name; the sort key
/// behind each one is fixed in GetOrdering.
/// </summary>
public record EventAuditRecordOrdering : IQueryOrdering<EventAuditRecord>
{
    public SortDirection Action { get; set; }

    public SortDirection ActionTime { get; set; }

    public SortDirection Message { get; set; }

    public SortDirection OperationObject { get; set; }

    public SortDirection OperationObjectName { get; set; }

    public SortDirection OperationObjectId { get; set; }

    public SortDirection UserId { get; set; }

    public SortDirection UserName { get; set; }

    public SortDirection OperationResult { get; set; }

    public IEnumerable<PropertySort<EventAuditRecord>> GetOrdering() => this.Bind(bindings =>
    {
        bindings.Add(Action, x => x.Action);
        bindings.Add(ActionTime, x => x.ActionTime);
        // Empty or whitespace-only messages become null and the rest are trimmed, so " Done " and
        // "Done" share one sort key and blank text sorts with missing text.
        bindings.Add(Message, x => string.IsNullOrWhiteSpace(x.Message) ? null : x.Message.Trim());
        bindings.Add(OperationObject, x => string.IsNullOrWhiteSpace(x.OperationObject) ? null : x.OperationObject.Trim());
        bindings.Add(OperationObjectName, x => string.IsNullOrWhiteSpace(x.OperationObjectName) ? null : x.OperationObjectName.Trim());
        bindings.Add(OperationObjectId, x => x.OperationObjectId);
        // User ids map blank values to null like the other text columns, but they are not trimmed,
        // so a leading space still changes their order.
        bindings.Add(UserId, x => string.IsNullOrWhiteSpace(x.UserId) ? null : x.UserId);
        bindings.Add(UserName, x => string.IsNullOrWhiteSpace(x.UserName) ? null : x.UserName.Trim());
        bindings.Add(OperationResult, x => string.IsNullOrWhiteSpace(x.OperationResult) ? null : x.OperationResult.Trim());
    });
}

/// <summary>
/// Action is filtered against the LoggableAction enum, ActionTime through a date filter, and
/// OperationObjectId through a string property filter instead of the StringFilter used by the other
/// text columns.
/// </summary>
public record EventAuditRecordFilter : IQueryFilter<EventAuditRecord>
{
    public PropertyFilter<LoggableAction> Action { get; set; }

    public DateFilter ActionTime { get; set; }

    public StringFilter Message { get; set; }

    public StringFilter OperationObject { get; set; }

    public StringFilter OperationObjectName { get; set; }

    public PropertyFilter<string> OperationObjectId { get; set; }

    public StringFilter UserId { get; set; }

    public StringFilter UserName { get; set; }

    public StringFilter OperationResult { get; set; }

    public IEnumerable<Expression<Func<EventAuditRecord, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(Action, x => x.Action);
            bindings.Add(ActionTime, x => x.ActionTime);
            bindings.Add(Message, x => x.Message);
            bindings.Add(OperationObject, x => x.OperationObject);
            bindings.Add(OperationObjectId, x => x.OperationObjectId);
            bindings.Add(OperationObjectName, x => x.OperationObjectName);
            bindings.Add(UserName, x => x.UserName);
            bindings.Add(UserId, x => x.UserId);
            bindings.Add(OperationResult, x => x.OperationResult);
        });
    }
}
