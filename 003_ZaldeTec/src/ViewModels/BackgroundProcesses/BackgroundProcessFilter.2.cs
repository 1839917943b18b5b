/*
 * Holds optional per-column filters for background process listings and turns each into a
 * predicate over IBackgroundProcessDto through Bind, pairing every filter property with the DTO
 * member it tests.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.Models.Enums.BackgroundProcess;

namespace ZaldeTec.ViewModels.BackgroundProcesses;

public record BackgroundProcessFilter : IQueryFilter<IBackgroundProcessDto>
{
    public OrderFilter<int>? Id { get; set; }
    public PropertyFilter<BackgroundProcessType>? Type { get; set; }
    public OrderFilter<DateOnly>? DateTimeStart { get; set; }
    public NullableOrderFilter<DateOnly>? DateTimeEnd { get; set; }
    public PropertyFilter<BackgroundProcessStatus>? Status { get; set; }

    public IEnumerable<Expression<Func<IBackgroundProcessDto, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(Id, x => x.Id);
            // DateOnly.FromDateTime drops the time of day, so this bound compares calendar days
            // only.
            bindings.Add(DateTimeStart, x => DateOnly.FromDateTime(x.DateTimeStart));
            // A missing end time maps to null rather than being converted, which avoids reading
            // Value on a null.
            bindings.Add(DateTimeEnd, x => x.DateTimeEnd != null ? DateOnly.FromDateTime(x.DateTimeEnd.Value) : null);
            bindings.Add(Type, x => x.Type);
            bindings.Add(Status, x => x.Status);
        });
    }
}
