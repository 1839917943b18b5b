/*
 * Describes a paged query over API audit records, with optional page number, page size, free-text
 * search, sort orders and filters, all tied to the audit entity through the full-request
 * interface.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public sealed record ApiAuditRecordPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    ApiAuditRecordOrdering[]? Sort,
    ApiAuditRecordFilter? Filters
) : IFullRequest<ApiAuditRecord, ApiAuditRecordFilter, ApiAuditRecordOrdering>
{
    /// <summary>
    /// Lists the five string properties of an audit record that the free-text search covers,
    /// gathered through the Props extension.
    /// </summary>
    public IEnumerable<Expression<Func<ApiAuditRecord, string?>>> GetSearchProperties()
    {
        return this.Props(
            x => x.OperationResult,
            x => x.UserId,
            x => x.UserName,
            x => x.Message,
            x => x.OperationObject
        );
    }
}
