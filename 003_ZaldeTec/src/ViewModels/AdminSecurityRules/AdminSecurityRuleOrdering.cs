/*
 * Records a sort direction for each security rule column and turns them into property sorts
 * through the Bind extension. Each direction is paired with a key selector. The string keys are
 * normalised first, so that blank values and padding do not split rows that should sort together.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.Admin;

namespace ZaldeTec.ViewModels.AdminSecurityRules;

public record AdminSecurityRuleOrdering : IQueryOrdering<AdminSecurityRule>
{
    public SortDirection Name { get; set; }
    public SortDirection Description { get; set; }
    public SortDirection Enable { get; set; }
    public SortDirection DateCreated { get; set; }
    public SortDirection DateModified { get; set; }
    public SortDirection ModifiedBy { get; set; }
    public SortDirection IsSystem { get; set; }

    public IEnumerable<PropertySort<AdminSecurityRule>> GetOrdering()
    {
        return this.Bind<AdminSecurityRule>(bindings =>
        {
            // A null, empty or whitespace-only value sorts as null, and other values are trimmed,
            // so " Alpha " sorts as "Alpha"; Name keeps its case, while Description and ModifiedBy
            // are also lowercased.
            bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim());
            bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(Enable, x => x.Enable);
            bindings.Add(DateCreated, x => x.DateCreated);
            bindings.Add(DateModified, x => x.DateModified);
            bindings.Add(ModifiedBy, x => string.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy.Trim().ToLower());
        });
    }
}
