using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.Audit;

/// <summary>
/// Фильтр журнала аудита.
/// </summary>
public record AuditRecordFilter: IQueryFilter<AuditRecord>
{
    /// <summary>
    /// Время события.
    /// </summary>
    public DateFilter ActionTime { get; set; }

    /// <summary>
    /// Время выхода.
    /// </summary>
    public NullableDateFilter ExitTime { get; set; }

    /// <summary>
    /// Продолжительность сессии.
    /// </summary>
    public NullableOrderFilter<double> SessionTime { get; set; }

    /// <summary>
    /// Имя пользователя.
    /// </summary>
    public StringFilter UserName { get; set; }

    /// <summary>
    /// Секция.
    /// </summary>
    public StringFilter Section { get; set; }

    /// <summary>
    /// Идентификатор объекта.
    /// </summary>
    public StringFilter EntityId { get; set; }

    /// <summary>
    /// Название объекта.
    /// </summary>
    public StringFilter EntityName { get; set; }

    /// <summary>
    /// Результат операции.
    /// </summary>
    public PropertyFilter<StatusOperation> AccessStatus { get; set; }

    /// <summary>
    /// Получение фильтров.
    /// </summary>
    public IEnumerable<Expression<Func<AuditRecord, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            bindings.Add(ActionTime, x => x.ActionTime);
            bindings.Add(ExitTime, x => x.ExitTime);
            // Session length in seconds; for example, ActionTime 10:00:00 and ExitTime 10:01:30
            // give 90. A record without an exit time yields 0 rather than null, so the expression
            // never yields null and open sessions match a filter for zero length. The cast to
            // double? matches the nullable filter type.
            bindings.Add(SessionTime, x => (double?)(x.ExitTime.HasValue
                ? (x.ExitTime - x.ActionTime).Value.TotalSeconds
                : 0));
            bindings.Add(UserName, x => x.UserName);
            bindings.Add(Section, x => x.Section);
            bindings.Add(EntityId, x => x.EntityId);
            bindings.Add(EntityName, x => x.EntityName);
            bindings.Add(AccessStatus, x => x.AccessStatus);
        });
}
