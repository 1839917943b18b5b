/*
 * Holds a sort direction per background process column and, through Bind, pairs each with the
 * matching IBackgroundProcessDto member to yield PropertySort entries.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;

namespace ZaldeTec.ViewModels.BackgroundProcesses;

public record BackgroundProcessOrdering : IQueryOrdering<IBackgroundProcessDto>
{
    
    public SortDirection Id { get; set; }
    public SortDirection Type { get; set; }
    public SortDirection DateTimeStart { get; set; }
    public SortDirection DateTimeEnd { get; set; }
    public SortDirection Status { get; set; }

    public IEnumerable<PropertySort<IBackgroundProcessDto>> GetOrdering()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(Id, x => x.Id);
            // Sorting uses the full DateTime values, unlike the filter, which compares only the
            // date part.
            bindings.Add(DateTimeStart, x => x.DateTimeStart);
            bindings.Add(DateTimeEnd, x => x.DateTimeEnd);
            bindings.Add(Type, x => x.Type);
            bindings.Add(Status, x => x.Status);
        });
    }
}
