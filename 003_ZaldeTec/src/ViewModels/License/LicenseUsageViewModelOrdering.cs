/*
 * Gives a sort direction for each LicenseUsageViewModel column. GetOrdering pairs each direction
 * with a property selector through the Bind extension to produce PropertySort entries. The same
 * six columns and selectors appear in the filter record.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.License;

public sealed record LicenseUsageViewModelOrdering : IQueryOrdering<LicenseUsageViewModel>
{
    public SortDirection Type { get; set; }

    public SortDirection StartDate { get; set; }

    public SortDirection EndDate { get; set; }

    public SortDirection FreeLicensesCount { get; set; }

    public SortDirection UsedLicensesCount { get; set; }

    public SortDirection BlockedLicensesCount { get; set; }

    public IEnumerable<PropertySort<LicenseUsageViewModel>> GetOrdering() =>
        this.Bind(bindings =>
        {
            // Type is sorted on the same normalized key the filter uses: blank becomes null,
            // anything else is trimmed and lowercased, so "Pro" and " pro" sort together.
            bindings.Add(this.Type, x => string.IsNullOrWhiteSpace(x.Type) ? null : x.Type.Trim().ToLower());
            bindings.Add(this.StartDate, x => x.StartDate);
            bindings.Add(this.EndDate, x => x.EndDate);
            bindings.Add(this.FreeLicensesCount, x => x.FreeLicensesCount);
            bindings.Add(this.UsedLicensesCount, x => x.UsedLicensesCount);
            bindings.Add(this.BlockedLicensesCount, x => x.BlockedLicensesCount);
        });
}
