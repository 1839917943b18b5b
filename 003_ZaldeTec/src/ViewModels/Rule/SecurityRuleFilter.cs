/*
 * Describes optional query conditions on SecurityRule entities and turns them into predicate
 * expressions. GetFilters pairs each filter property with the entity member it tests, and it
 * returns whatever the Bind extension builds from those pairs.
 */
namespace ZaldeTec.ViewModels.Rule;

using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

public record SecurityRuleFilter : IQueryFilter<SecurityRule>
{
    public StringFilter? Name { get; set; }

    public StringFilter? Description { get; set; }

    public PropertyFilter<bool>? IsEnabled { get; set; }

    public PropertyFilter<ResourceType>? ResourceType { get; set; }

    public DateFilter? DateCreated { get; set; }

    public NullableDateFilter? DateModified { get; set; }

    public StringFilter? ModifiedBy { get; set; }

    public PropertyFilter<bool>? IsSystem { get; set; }

    public IEnumerable<Expression<Func<SecurityRule, bool>>> GetFilters()
    {
        return this.Bind(b =>
        {
            b.Add(this.Name, x => x.Name);
            b.Add(this.Description, x => x.Description);
            // The view name IsEnabled maps to the entity member Enable.
            b.Add(this.IsEnabled, x => x.Enable);
            b.Add(this.ResourceType, x => x.ResourceType);
            b.Add(this.DateCreated, x => x.DateCreated);
            // DateModified is nullable on the entity, and the selector reads .Value, so the date
            // filter compares the underlying date.
            b.Add(this.DateModified, x => x.DateModified!.Value);
            b.Add(this.ModifiedBy, x => x.ModifiedBy);
            // Built-in status comes from the rule type, so every type other than Default counts as
            // not built in.
            b.Add(this.IsSystem, x => x.SecurityRuleType == SecurityRuleType.Default);
        });
    }
}
