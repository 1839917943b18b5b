/*
 * Holds a sort direction per admin security rule column, and GetOrdering passes Bind a callback
 * that pairs six of them with key selectors. Text keys are trimmed and blank ones become null;
 * Description and ModifiedBy are also lowercased.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.Admin;
using ZaldeTec.Database.Entities.Admin;
namespace ZaldeTec.ViewModels.License;

public record AdminSecurityRuleOrdering : IQueryOrdering<AdminSecurityRule>
{
    public SortDirection Name { get; set; }

    public SortDirection Description { get; set; }

    public SortDirection Enable { get; set; }

    public SortDirection DateCreated { get; set; }

    public SortDirection DateModified { get; set; }

    public SortDirection ModifiedBy { get; set; }

    public SortDirection IsSystem { get; set; }

    public IEnumerable<PropertySort<AdminSecurityRule>> GetOrdering() => this.Bind(bindings =>
    {
        // Name is trimmed but keeps its letter case, unlike the lowercased Description and
        // ModifiedBy keys.
        bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim());
        bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
        bindings.Add(Enable, x => x.Enable);
        bindings.Add(DateCreated, x => x.DateCreated);
        bindings.Add(DateModified, x => x.DateModified);
        bindings.Add(ModifiedBy, x => string.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy.Trim().ToLower());
    });
}
