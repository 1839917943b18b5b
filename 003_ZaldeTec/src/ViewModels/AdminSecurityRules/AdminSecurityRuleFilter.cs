/*
 * Holds optional per-column criteria for querying admin security rules and turns them into
 * predicate expressions over the entity. GetFilters gives the Bind extension a callback that pairs
 * each filter property with the entity member it tests, and returns the expressions Bind builds so
 * a caller can apply them to a query.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.Admin;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.AdminSecurityRules;

public record AdminSecurityRuleFilter : IQueryFilter<AdminSecurityRule>
{
    public StringFilter? Name { get; set; }
    public StringFilter? Description { get; set; }
    public PropertyFilter<bool>? Enable { get; set; }
    public DateFilter? DateCreated { get; set; }
    public NullableDateFilter? DateModified { get; set; }
    public StringFilter? ModifiedBy { get; set; }
    public PropertyFilter<bool>? IsSystem { get; set; }

    public IEnumerable<Expression<Func<AdminSecurityRule, bool>>> GetFilters()
    {
        // The null-forgiving operators let unset filters reach Bind as null, so Bind decides how a
        // missing criterion is handled.
        return this.Bind<AdminSecurityRule>(bindings =>
        {
            bindings.Add<string>(Name!, x => x.Name);
            bindings.Add<string>(Description!, x => x.Description);
            bindings.Add<bool>(Enable!, x => x.Enable);
            bindings.Add<DateTime>(DateCreated!, x => x.DateCreated);
            bindings.Add<DateTime?>(DateModified!, x => x.DateModified!.Value);
            bindings.Add<string>(ModifiedBy!, x => x.ModifiedBy!);
        });
    }
}
