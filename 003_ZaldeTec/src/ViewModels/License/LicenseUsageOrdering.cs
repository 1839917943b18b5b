using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.Licenses;

namespace ZaldeTec.ViewModels.License;

/// <summary>
/// The part of a licence usage request's sort that runs in the database, on the user licences
/// themselves: the licence type.
/// </summary>
public sealed record LicenseUsageOrdering : IQueryOrdering<UserLicense>
{
    public SortDirection Type { get; set; }

    public IEnumerable<PropertySort<UserLicense>> GetOrdering() =>
        this.Bind(bindings =>
        {
            bindings.Add(this.Type, x => x.LicenseType);
        });
}
