/*
 * Defines the paged query request and the sort specification for security audit records. The
 * request carries the page number, page size, free search text, sort entries and filters, and it
 * names the string columns that the search text applies to. The ordering record holds one sort
 * direction per column and pairs each direction with a key expression through Bind. String keys
 * are normalised so that values differing only by surrounding whitespace sort as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.Audit;

public sealed record SecurityAuditRecordPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    SecurityAuditRecordOrdering[]? Sort,
    SecurityAuditRecordFilter? Filters)
    : IFullRequest<SecurityAuditRecord, SecurityAuditRecordFilter, SecurityAuditRecordOrdering>
{
    /// <summary>
    /// Lists the string columns that SearchText is matched against, passed as expressions to Props;
    /// other columns are reachable only through Sort or Filters.
    /// </summary>
    public IEnumerable<Expression<Func<SecurityAuditRecord, string?>>> GetSearchProperties()
        => this.Props(
            x => x.ServerName,
            x => x.ClientAddress,
            x => x.OperationSubject,
            x => x.OperationSubjectAddress,
            x => x.OperationObject,
            x => x.OperationObjectAddress,
            x => x.OperationResult,
            x => x.Message);
}

/// <summary>
/// Each property is the direction for one column, and Sort is an array, so one request can carry
/// several of these records.
/// </summary>
public record SecurityAuditRecordOrdering : IQueryOrdering<SecurityAuditRecord>
{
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

    public IEnumerable<PropertySort<SecurityAuditRecord>> GetOrdering()
        => this.Bind(bindings =>
        {
            // Action, ActionTime and ImportanceLevel are bound as stored, with no normalisation.
            bindings.Add(Action, x => x.Action);
            bindings.Add(ActionTime, x => x.ActionTime);
            // Example: "  srv01 " and "srv01" both give the key "srv01", while "" and "   " give
            // null, the same key as a missing value.
            bindings.Add(ClientAddress, x => string.IsNullOrWhiteSpace(x.ClientAddress) ? null : x.ClientAddress.Trim());
            bindings.Add(ServerName, x => string.IsNullOrWhiteSpace(x.ServerName) ? null : x.ServerName.Trim());
            bindings.Add(ImportanceLevel, x => x.ImportanceLevel);
            bindings.Add(Message, x => string.IsNullOrWhiteSpace(x.Message) ? null : x.Message.Trim());
            bindings.Add(OperationObject, x => string.IsNullOrWhiteSpace(x.OperationObject) ? null : x.OperationObject.Trim());
            bindings.Add(OperationObjectName, x => string.IsNullOrWhiteSpace(x.OperationObjectName) ? null : x.OperationObjectName.Trim());
            bindings.Add(OperationObjectAddress, x => string.IsNullOrWhiteSpace(x.OperationObjectAddress) ? null : x.OperationObjectAddress.Trim());
            bindings.Add(OperationResult, x => string.IsNullOrWhiteSpace(x.OperationResult) ? null : x.OperationResult.Trim());
            bindings.Add(OperationSubject, x => string.IsNullOrWhiteSpace(x.OperationSubject) ? null : x.OperationSubject.Trim());
            bindings.Add(OperationSubjectAddress, x => string.IsNullOrWhiteSpace(x.OperationSubjectAddress) ? null : x.OperationSubjectAddress.Trim());
        });
}
