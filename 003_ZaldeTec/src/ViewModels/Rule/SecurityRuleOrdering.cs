/*
 * Holds one sort direction per sortable security-rule column and pairs each with a key expression
 * on the SecurityRule entity, handing the pairs to Bind to build the ordering sequence.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Rule;

public record SecurityRuleOrdering : IQueryOrdering<SecurityRule>
{
    public SortDirection Name { get; set; }
    public SortDirection Description { get; set; }
    public SortDirection IsEnabled { get; set; }
    public SortDirection ResourceType { get; set; }
    public SortDirection DateCreated { get; set; }
    public SortDirection DateModified { get; set; }
    public SortDirection ModifiedBy { get; set; }
    public SortDirection IsSystem { get; set; }

    public IEnumerable<PropertySort<SecurityRule>> GetOrdering()
    {
        return this.Bind(bindings =>
        {
            // Text keys are trimmed and lower-cased so case and surrounding spaces do not affect
            // order; blank or whitespace-only values become null, so an empty and a "  " name
            // share one key.
            bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
            bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(IsEnabled, x => x.Enable);
            bindings.Add(ResourceType, x => x.ResourceType);
            bindings.Add(DateCreated, x => x.DateCreated);
            bindings.Add(DateModified, x => x.DateModified);
            bindings.Add(ModifiedBy, x => string.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy.Trim().ToLower());
            // IsSystem has no stored column; it sorts on whether the rule type equals Default.
            bindings.Add(IsSystem, x => x.SecurityRuleType == SecurityRuleType.Default);
        });
    }
}
