/*
 * Filters email report entities by name, description, end date, creation date and active state.
 * GetFilters pairs each optional filter value with an expression that selects the matching entity
 * value, and produces the resulting predicate expressions.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.Reports.Mail;

namespace ZaldeTec.ViewModels.EmailReport;

public record EmailReportFilter : IQueryFilter<ZaldeTec.Database.Entities.Reports.Mail.EmailReport>
{
    public StringFilter? Name { get; set; }

    public StringFilter? Description { get; set; }

    public NullableDateFilter? EndDate { get; set; }

    public NullableDateFilter? DateCreated { get; set; }

    public PropertyFilter<bool> IsActive { get; set; }

    public IEnumerable<System.Linq.Expressions.Expression<System.Func<ZaldeTec.Database.Entities.Reports.Mail.EmailReport, bool>>> GetFilters()
        => this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Description, x => x.Description);
                // EndDate is a DateOnly on the entity, so it is converted to a DateTime at
                // midnight before the date filter compares it; a missing end date becomes a null
                // DateTime.
                bindings.Add(EndDate, x => x.EndDate.HasValue ? x.EndDate.Value.ToDateTime(new TimeOnly(0L)) : (DateTime?)null);
                bindings.Add(DateCreated, x => x.DateCreated);
                // A report counts as active if it is not scheduled by cron, has no end date, or
                // ends today or later; for example, a cron report ending yesterday is inactive.
                bindings.Add(IsActive, x => !x.IsCron || x.EndDate == null || x.EndDate >= DateOnly.FromDateTime(DateTime.Now));
            });
}
