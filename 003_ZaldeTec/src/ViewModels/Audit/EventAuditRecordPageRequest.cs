/*
 * Carries the page number and size, free-text search, sort orders and filters for a page of event
 * audit records. It also names the text properties that the search text is matched against.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public sealed record EventAuditRecordPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    EventAuditRecordOrdering[]? Sort,
    EventAuditRecordFilter? Filters) : IFullRequest<EventAuditRecord, EventAuditRecordFilter, EventAuditRecordOrdering>, IQuerySearchFilter
{
    public IEnumerable<System.Linq.Expressions.Expression<Func<EventAuditRecord, string>>> GetSearchProperties()
    {
        // Only these six string properties are offered to the text search.
        return this.Props(
           x => x.OperationResult,
           x => x.UserId,
           x => x.UserName,
           x => x.Message,
           x => x.OperationObject,
           x => x.OperationObjectName);
    }
}
