/*
 * Describes how audit record lists are sorted: each property holds a SortDirection for one column,
 * and GetOrdering passes these through the Bind extension to produce PropertySort entries keyed by
 * selector expressions over EventAuditRecord.
 */
using System;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public record EventAuditRecordOrdering : IQueryOrdering<EventAuditRecord>
{
    public SortDirection Action { set; get; }
    public SortDirection ActionTime { set; get; }
    public SortDirection Message { set; get; }
    public SortDirection OperationObject { set; get; }
    public SortDirection OperationObjectName { set; get; }
    public SortDirection OperationObjectId { set; get; }
    public SortDirection UserId { set; get; }
    public SortDirection UserName { set; get; }
    public SortDirection OperationResult { set; get; }

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerable<PropertySort<EventAuditRecord>> GetOrdering()
    {
        return this.Bind<EventAuditRecord>(bindings =>
        {
            // Action and ActionTime sort on their raw stored values, without any normalization.
            bindings.Add(Action, x => x.Action);
            bindings.Add(ActionTime, x => x.ActionTime);
            // Text keys are normalized before comparison: a null, empty or whitespace-only value
            // becomes null and any other value is trimmed, so "  Smith" sorts as "Smith" and "   "
            // sorts together with records that have no message.
            bindings.Add(Message, x => string.IsNullOrWhiteSpace(x.Message) ? null : x.Message.Trim());
            bindings.Add(OperationObject, x => string.IsNullOrWhiteSpace(x.OperationObject) ? null : x.OperationObject.Trim());
            bindings.Add(OperationObjectName, x => string.IsNullOrWhiteSpace(x.OperationObjectName) ? null : x.OperationObjectName.Trim());
            bindings.Add(OperationObjectId, x => x.OperationObjectId);
            // Blank user ids still become null, but non-blank ids are used untrimmed, so " u1" and
            // "u1" remain distinct keys.
            bindings.Add(UserId, x => string.IsNullOrWhiteSpace(x.UserId) ? null : x.UserId);
            bindings.Add(UserName, x => string.IsNullOrWhiteSpace(x.UserName) ? null : x.UserName.Trim());
            bindings.Add(OperationResult, x => string.IsNullOrWhiteSpace(x.OperationResult) ? null : x.OperationResult.Trim());
        });
    }
}
