/*
 * Holds a sort direction for each column of a security audit record and turns those settings into
 * a sequence of property sorts for a query. GetOrdering hands the Bind helper a callback that
 * pairs each direction with a key selector on the record. Text columns are compared in a
 * normalised form, while the enum-like and time columns are compared as stored.
 */
using System.Collections.Generic;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

#nullable enable

namespace ZaldeTec.ViewModels.Audit;

/// <summary>
/// Because this is a record, two instances with the same twelve directions compare equal.
/// </summary>
public record SecurityAuditRecordOrdering : IQueryOrdering<SecurityAuditRecord>
{
    /// <summary>
    /// GetOrdering reads each of these twelve directions and pairs it with the same-named column of
    /// SecurityAuditRecord.
    /// </summary>
    public SortDirection Action { get; set; }
    public SortDirection ActionTime { get; set; }
    public SortDirection ClientAddress { get; set; }
    public SortDirection ServerName { get; set; }
    public SortDirection ImportanceLevel { get; set; }
    public SortDirection Message { get; set; }
    public SortDirection OperationObject { get; set; }
    public SortDirection OperationObjectName { get; set; }
    public SortDirection OperationObjectAddress { get; set; }
    public SortDirection OperationResult { get; set; }
    public SortDirection OperationSubject { get; set; }
    public SortDirection OperationSubjectAddress { get; set; }

    /// <summary>
    /// Bind and Add decide which of the registered direction and key pairs end up in the returned
    /// sequence; this method only registers them.
    /// </summary>
    public IEnumerable<PropertySort<SecurityAuditRecord>> GetOrdering() =>
        this.Bind(bindings =>
        {
            // важно не забывать, что порядок этих инструкций может влиять
            // на порядок параметров сортировки (требуется не вносить случайных изменений в порядок инструкций)
            bindings.Add(this.Action, x => x.Action);
            // Action, ActionTime and ImportanceLevel are compared by their raw values, with no
            // normalisation.
            bindings.Add(this.ActionTime, x => x.ActionTime);
            // Text keys are trimmed, and empty or whitespace-only values become null. For example,
            // "  srv1 " and "srv1" get the same key, and "" and "   " both become null and sort
            // together.
            bindings.Add(this.ClientAddress, x => string.IsNullOrWhiteSpace(x.ClientAddress) ? null : x.ClientAddress.Trim());
            bindings.Add(this.ServerName, x => string.IsNullOrWhiteSpace(x.ServerName) ? null : x.ServerName.Trim());
            bindings.Add(this.ImportanceLevel, x => x.ImportanceLevel);
            // The whole message text is the key, so long messages are compared character by
            // character after trimming.
            bindings.Add(this.Message, x => string.IsNullOrWhiteSpace(x.Message) ? null : x.Message.Trim());
            bindings.Add(this.OperationObject, x => string.IsNullOrWhiteSpace(x.OperationObject) ? null : x.OperationObject.Trim());
            bindings.Add(this.OperationObjectName, x => string.IsNullOrWhiteSpace(x.OperationObjectName) ? null : x.OperationObjectName.Trim());
            bindings.Add(this.OperationObjectAddress, x => string.IsNullOrWhiteSpace(x.OperationObjectAddress) ? null : x.OperationObjectAddress.Trim());
            bindings.Add(this.OperationResult, x => string.IsNullOrWhiteSpace(x.OperationResult) ? null : x.OperationResult.Trim());
            bindings.Add(this.OperationSubject, x => string.IsNullOrWhiteSpace(x.OperationSubject) ? null : x.OperationSubject.Trim());
            // This is the last pair registered, so it follows every other column in any ordering
            // that keeps call order.
            bindings.Add(this.OperationSubjectAddress, x => string.IsNullOrWhiteSpace(x.OperationSubjectAddress) ? null : x.OperationSubjectAddress.Trim());
        });
}
