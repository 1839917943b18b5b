/*
 * Describes optional criteria for querying Restriction entities: each filter property is paired
 * with the Restriction member it targets, and GetFilters returns what the Bind extension builds
 * from those pairs as a sequence of predicate expressions.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.Restrictions;

public sealed record RestrictionFilter : IQueryFilter<Restriction>
{
    public StringFilter Name { get; set; }

    public StringFilter Description { get; set; }

    public PropertyFilter<bool> IsEnabled { get; set; }

    public StringFilter ApplicationName { get; set; }

    public StringFilter DirectoryName { get; set; }

    public NullableDateFilter DateCreated { get; set; }

    public NullableDateFilter DateModified { get; set; }

    public StringFilter CreatedBy { get; set; }

    public StringFilter ModifiedBy { get; set; }

    /// <summary>
    /// Compared against the linked application's ExternalId, not against any key of the restriction
    /// itself.
    /// </summary>
    public PropertyFilter<Guid> ApplicationId { get; set; }

    public IEnumerable<Expression<Func<Restriction, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add<string>(Name, x => x.Name);
            bindings.Add<string>(Description, x => x.Description);
            bindings.Add<bool>(IsEnabled, x => x.IsEnabled);
            // These names are reached through navigation properties, so the filters compare
            // against related entities rather than the restriction's own fields.
            bindings.Add<string>(ApplicationName, x => x.Application.Name);
            bindings.Add<string>(DirectoryName, x => x.Application.Directory.Name);
            // The DateTime? type argument matches the nullable DateCreated and DateModified
            // members.
            bindings.Add<DateTime?>(DateCreated, x => x.DateCreated);
            bindings.Add<DateTime?>(DateModified, x => x.DateModified);
            bindings.Add<string>(CreatedBy, x => x.CreatedBy);
            bindings.Add<string>(ModifiedBy, x => x.ModifiedBy);
            bindings.Add<Guid>(ApplicationId, x => x.Application.ExternalId);
        });
    }
}
