/*
 * Carries the page number and size, search text, sort list and filters for one page of security
 * audit records. It also names the string columns that the search text is matched against.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

#nullable enable

namespace ZaldeTec.ViewModels.Audit;

/// <summary>
/// Page number and size may be null. Sort is an array of ordering records, each holding a full set
/// of column directions.
/// </summary>
public sealed record SecurityAuditRecordPageRequest(
    int?     PageNumber,
    int?     PageSize,
    string?  SearchText,
    SecurityAuditRecordOrdering[] Sort,
    SecurityAuditRecordFilter Filters)
    : IFullRequest<SecurityAuditRecord, SecurityAuditRecordFilter, SecurityAuditRecordOrdering>
{
    /// <summary>
    /// Props wraps these eight column selectors. The search uses the raw column values, without the
    /// trimming and blank-to-null step that the ordering applies.
    /// </summary>
    public IEnumerable<Expression<Func<SecurityAuditRecord, string>>> GetSearchProperties() =>
        this.Props(
            [
                x => x.ServerName,
                x => x.ClientAddress,
                x => x.OperationSubject,
                x => x.OperationSubjectAddress,
                x => x.OperationObject,
                x => x.OperationObjectAddress,
                x => x.OperationResult,
                x => x.Message,
            ]);
}
