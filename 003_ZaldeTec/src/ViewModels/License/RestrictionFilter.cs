/*
 * Describes optional per-column criteria for querying Restriction entities and turns them into
 * LINQ predicate expressions. GetFilters pairs each filter property with the Restriction member it
 * targets, and the Bind extension builds the resulting expression sequence from those pairs.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.License;

public sealed record RestrictionFilter : IQueryFilter<Restriction>
{
    public StringFilter? Name { get; set; }
    public StringFilter? Description { get; set; }
    public PropertyFilter<bool>? IsEnabled { get; set; }
    public StringFilter? ApplicationName { get; set; }
    public StringFilter? DirectoryName { get; set; }
    public NullableDateFilter? DateCreated { get; set; }
    public NullableDateFilter? DateModified { get; set; }
    public StringFilter? CreatedBy { get; set; }
    public StringFilter? ModifiedBy { get; set; }
    public PropertyFilter<Guid>? ApplicationId { get; set; }

    public IEnumerable<Expression<Func<Restriction, bool>>> GetFilters()
    {
        return this.Bind<Restriction>(bindings =>
        {
            bindings.Add(Name, x => x.Name);
            bindings.Add(Description, x => x.Description);
            bindings.Add(IsEnabled, x => x.IsEnabled);
            // ApplicationName and DirectoryName reach through the Application and
            // Application.Directory navigation properties, so these predicates traverse those
            // relations rather than reading columns on Restriction itself.
            bindings.Add(ApplicationName, x => x.Application.Name);
            bindings.Add(DirectoryName, x => x.Application.Directory.Name);
            bindings.Add(DateCreated, x => x.DateCreated);
            bindings.Add(DateModified, x => x.DateModified);
            bindings.Add(CreatedBy, x => x.CreatedBy);
            bindings.Add(ModifiedBy, x => x.ModifiedBy);
            // ApplicationId is compared against Application.ExternalId, not against a key stored
            // on Restriction.
            bindings.Add(ApplicationId, x => x.Application.ExternalId);
        });
    }
}
