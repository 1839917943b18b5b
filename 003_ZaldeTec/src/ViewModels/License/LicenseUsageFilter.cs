using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.Licenses;

namespace ZaldeTec.ViewModels.License;

/// <summary>
/// The part of a licence usage request's filter that runs in the database, on the user licences
/// themselves (before they are grouped into usage rows): the licence type by its name, and the
/// start and end dates.
/// </summary>
public sealed record LicenseUsageFilter : IQueryFilter<UserLicense>
{
    public StringFilter? Type { get; set; }

    public NullableDateFilter? StartDate { get; set; }

    public NullableDateFilter? EndDate { get; set; }

    public IEnumerable<Expression<Func<UserLicense, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            bindings.Add<string>(this.Type, x => x.LicenseType.ToString());
            bindings.Add<DateTime?>(this.StartDate, x => (DateTime?)x.StartDate);
            bindings.Add<DateTime?>(this.EndDate, x => (DateTime?)x.EndDate);
        });
}
