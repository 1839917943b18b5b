/*
 * Describes a paged, sorted, filtered and text-searched query over ApiAuditRecord items; page
 * number and size are nullable.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.ViewModels.Audit;

public sealed record ApiAuditRecordPageRequest(
    int? PageNumber,
    int? PageSize,
    string SearchText,
    ApiAuditRecordOrdering[] Sort,
    ApiAuditRecordFilter Filters) : IFullRequest<
    ApiAuditRecord, ApiAuditRecordFilter, ApiAuditRecordOrdering>
{
    public IEnumerable<Expression<Func<ApiAuditRecord, string?>>> GetSearchProperties()
    {
        // The five string columns given to Props form this request's search property list.
        return this.Props(
            x => x.OperationResult,
            x => x.UserId,
            x => x.UserName,
            x => x.Message,
            x => x.OperationObject);
    }
}
