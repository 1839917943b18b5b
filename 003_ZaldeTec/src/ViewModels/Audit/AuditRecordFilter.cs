/*
 * Holds optional criteria for filtering audit records and turns them into predicate expressions
 * over AuditRecord. GetFilters gives Bind a callback that pairs each criterion with a selector on
 * the entity. Most criteria map to a stored column. The session time criterion instead compares
 * against a value computed from the action and exit timestamps.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public record AuditRecordFilter : IQueryFilter<AuditRecord>
{
    /// <summary>
    /// Время действия
    /// </summary>
    public DateFilter? ActionTime { get; set; }

    /// <summary>
    /// Время выхода
    /// </summary>
    public NullableDateFilter? ExitTime { get; set; }

    /// <summary>
    /// Время сессии
    /// </summary>
    public NullableOrderFilter<int>? SessionTime { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public StringFilter? UserName { get; set; }

    /// <summary>
    /// Имя раздела
    /// </summary>
    public StringFilter? Section { get; set; }

    /// <summary>
    /// Идентификатор объекта
    /// </summary>
    public StringFilter? EntityId { get; set; }

    /// <summary>
    /// Имя объекта
    /// </summary>
    public StringFilter? EntityName { get; set; }

    /// <summary>
    /// Статус доступа
    /// </summary>
    public PropertyFilter<Core.Operations.StatusOperation>? AccessStatus { get; set; }

    public IEnumerable<System.Linq.Expressions.Expression<Func<AuditRecord, bool>>> GetFilters() => this.Bind(bindings =>
    {
        bindings.Add(ActionTime, x => x.ActionTime);
        bindings.Add(ExitTime, x => x.ExitTime);
        // Session time is the gap between exit time and action time in whole seconds, rounded up.
        // For example, 10:00:00 to 10:00:01.2 is 1.2 s, which gives 2. A record with no exit time
        // compares as 0.
        bindings.Add(SessionTime, x => (x.ExitTime.HasValue
        ? (int)Math.Ceiling((x.ExitTime - x.ActionTime).Value.TotalSeconds) : 0));
        bindings.Add(UserName, x => x.UserName);
        bindings.Add(Section, x => x.Section);
        bindings.Add(EntityId, x => x.EntityId);
        bindings.Add(EntityName, x => x.EntityName);
        bindings.Add(AccessStatus, x => x.AccessStatus);
    });
}
