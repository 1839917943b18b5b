/*
 * Turns optional per-column criteria into predicate expressions over LicenseUsageViewModel.
 * GetFilters hands each criterion and a matching property selector to the Bind extension, which
 * yields the expressions. Type takes text criteria, the two dates take nullable-date criteria, and
 * the three license counts take nullable ordered criteria.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.License;

public sealed record LicenseUsageViewModelFilter : IQueryFilter<LicenseUsageViewModel>
{
    public StringFilter? Type { get; set; }

    public NullableDateFilter? StartDate { get; set; }

    public NullableDateFilter? EndDate { get; set; }

    public NullableOrderFilter<int>? FreeLicensesCount { get; set; }

    public NullableOrderFilter<int>? UsedLicensesCount { get; set; }

    public NullableOrderFilter<int>? BlockedLicensesCount { get; set; }

    public IEnumerable<Expression<Func<LicenseUsageViewModel, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            // The selector maps a null or whitespace-only Type to null; any other value is trimmed
            // and lowercased, so " Trial " becomes "trial".
            bindings.Add(this.Type, x => string.IsNullOrWhiteSpace(x.Type) ? null : x.Type.Trim().ToLower());
            bindings.Add(this.StartDate, x => x.StartDate);
            bindings.Add(this.EndDate, x => x.EndDate);
            bindings.Add(this.FreeLicensesCount, x => x.FreeLicensesCount);
            bindings.Add(this.UsedLicensesCount, x => x.UsedLicensesCount);
            bindings.Add(this.BlockedLicensesCount, x => x.BlockedLicensesCount);
        });
}
