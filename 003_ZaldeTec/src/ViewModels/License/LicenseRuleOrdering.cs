/*
 * Holds a SortDirection for each LicenseRule column and converts them, through the Bind extension,
 * into PropertySort entries. Each entry pairs a direction with a key selector. The selectors for
 * text columns normalise values first, so surrounding whitespace does not change the order.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.License;

public record LicenseRuleOrdering : IQueryOrdering<LicenseRule>
{
    public SortDirection Name { get; set; }
    public SortDirection Description { get; set; }
    public SortDirection Enable { get; set; }
    public SortDirection DateCreated { get; set; }
    public SortDirection DateModified { get; set; }
    public SortDirection LicenseType { get; set; }
    public SortDirection ModifiedBy { get; set; }
    public SortDirection ApplyToNewUserOnly { get; set; }

    public IEnumerable<PropertySort<LicenseRule>> GetOrdering()
        => this.Bind(bindings =>
           {
               // Blank or whitespace-only names sort as null. Other names are trimmed but keep
               // their case, so "  Pro " sorts as "Pro". Description and ModifiedBy are lowercased
               // as well.
               bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim());
               bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
               bindings.Add(Enable, x => x.Enable);
               bindings.Add(LicenseType, x => x.LicenseType);
               bindings.Add(DateCreated, x => x.DateCreated);
               bindings.Add(DateModified, x => x.DateModified);
               // A ModifiedBy of " Admin " sorts as "admin", so values that differ only in case
               // sort together.
               bindings.Add(ModifiedBy, x => string.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy.Trim().ToLower());
               bindings.Add(ApplyToNewUserOnly, x => x.ApplyToNewUserOnly);
           });
}
