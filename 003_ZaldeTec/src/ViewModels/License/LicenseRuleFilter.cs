/*
 * Holds optional criteria for querying LicenseRule entities, one per column, and turns them into
 * predicate expressions. GetFilters passes a callback to the Bind extension. For each column, the
 * callback adds the filter object together with a lambda that selects the matching LicenseRule
 * member. Bind then yields a sequence of Expression<Func<LicenseRule, bool>> predicates that a
 * query can apply.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using QLicenseCore;

namespace ZaldeTec.ViewModels.License;

public record LicenseRuleFilter : IQueryFilter<LicenseRule>
{
    public StringFilter Name { get; set; }
    public StringFilter Description { get; set; }
    public PropertyFilter<bool> Enable { get; set; }
    public DateFilter DateCreated { get; set; }
    public NullableDateFilter DateModified { get; set; }
    public PropertyFilter<BILicenseTypes> LicenseType { get; set; }
    public StringFilter ModifiedBy { get; set; }
    public PropertyFilter<bool> ApplyToNewUserOnly { get; set; }

    public IEnumerable<Expression<Func<LicenseRule, bool>>> GetFilters()
        => this.Bind(bindings =>
           {
               bindings.Add(Name, x => x.Name);
               bindings.Add(Description, x => x.Description);
               bindings.Add(Enable, x => x.Enable);
               bindings.Add(DateCreated, x => x.DateCreated);
               // DateModified is paired with a NullableDateFilter, while DateCreated above uses
               // the plain DateFilter.
               bindings.Add(DateModified, x => x.DateModified);
               bindings.Add(LicenseType, x => x.LicenseType);
               bindings.Add(ModifiedBy, x => x.ModifiedBy);
               bindings.Add(ApplyToNewUserOnly, x => x.ApplyToNewUserOnly);
           });
}
