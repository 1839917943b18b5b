using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.Audit;

/// <summary>
/// Запрос на получение постранички событий аудита.
/// </summary>
public sealed record EventAuditRecordPageRequest(
    int? PageNumber,
    int? PageSize,
    string SearchText,
    EventAuditRecordOrdering[] Sort,
    EventAuditRecordFilter Filters) :
    IFullRequest<EventAuditRecord, EventAuditRecordFilter, EventAuditRecordOrdering>, IQuerySearchFilter<EventAuditRecord>
{
    /// <summary>
    /// Получение свойств для поиска.
    /// </summary>
    public IEnumerable<Expression<Func<EventAuditRecord, string>>> GetSearchProperties()
        => this.Props(
            x => x.OperationResult,
            x => x.UserId,
            x => x.UserName,
            x => x.Message,
            x => x.OperationObject,
            x => x.OperationObjectName);
}
