/*
 * Describes which audit records a query should keep. Each property holds an optional criterion for
 * one column of EventAuditRecord. GetFilters hands these criteria to the Bind extension, which
 * yields predicate expressions over that entity for the query layer to apply.
 */
using System;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public record EventAuditRecordFilter : IQueryFilter<EventAuditRecord>
{
    public PropertyFilter<LoggableAction> Action { set; get; }

    public DateFilter ActionTime { set; get; }

    public StringFilter Message { set; get; }

    public StringFilter OperationObject { set; get; }

    public StringFilter OperationObjectName { set; get; }

    /// <summary>
    /// The object id column uses the generic PropertyFilter of string rather than StringFilter,
    /// which is the same generic filter type the enum Action column uses.
    /// </summary>
    public PropertyFilter<string> OperationObjectId { set; get; }

    public StringFilter UserId { set; get; }

    public StringFilter UserName { set; get; }

    public StringFilter OperationResult { set; get; }

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerable<System.Linq.Expressions.Expression<Func<EventAuditRecord, bool>>> GetFilters()
    {
        // Each Add call pairs one criterion with a selector expression naming the entity property
        // that the criterion is matched against.
        return this.Bind<EventAuditRecord>(bindings =>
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
