/*
 * Filters background process listings. Each property holds an optional condition on one field.
 * GetFilters binds each condition to the matching member of the process DTO and yields predicate
 * expressions a query can apply.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.ViewModels.BackgroundProcesses;


public record BackgroundProcessFilter : IQueryFilter<IBackgroundProcessDto>
{
    public OrderFilter<int> Id { get; set; }
    public PropertyFilter<BackgroundProcessType> Type { get; set; }
    public OrderFilter<DateOnly> DateTimeStart { get; set; }
    /// <summary>
    /// This uses the nullable filter type because a process may have no recorded end time.
    /// </summary>
    public NullableOrderFilter<DateOnly> DateTimeEnd { get; set; }
    public PropertyFilter<BackgroundProcessStatus> Status { get; set; }
    
    public IEnumerable<Expression<Func<IBackgroundProcessDto, bool>>> GetFilters()
    {
        return this.Bind<IBackgroundProcessDto>(bindings =>
        {
            bindings.Add<int>(Id, x => x.Id);
            // Start timestamps are cut to their date, so only calendar days are compared. For
            // example, a start at 10:30 on 5 March matches a filter value of 5 March.
            bindings.Add<DateOnly>(DateTimeStart, x => DateOnly.FromDateTime(x.DateTimeStart));
            // A missing end time becomes null rather than a date, which the nullable filter can
            // then test.
            bindings.Add<DateOnly?>(DateTimeEnd, x => x.DateTimeEnd.HasValue ? DateOnly.FromDateTime(x.DateTimeEnd.Value) : null);
            bindings.Add<BackgroundProcessType>(Type, x => x.Type);
            bindings.Add<BackgroundProcessStatus>(Status, x => x.Status);
        });
    }
}
