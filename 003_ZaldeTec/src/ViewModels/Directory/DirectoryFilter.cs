/*
 * Turns the per-column filters of the admin page's folder list into predicate expressions over
 * AdminPageDirectoryDto. GetFilters gives the Bind extension a callback that pairs each filter
 * property with the DTO member it tests, and returns the expressions Bind builds.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.DirectoriesDTOs;

namespace ZaldeTec.ViewModels.Directory;

/// <summary>
/// Filters of the admin page's folder list.
/// </summary>
public sealed record DirectoryFilter : IQueryFilter<AdminPageDirectoryDto>
{
    public StringFilter? Name { get; set; }

    public StringFilter? Description { get; set; }

    public PropertyFilter<bool>? IsPersonal { get; set; }

    public StringFilter? OwnerName { get; set; }

    public PropertyFilter<int>? ApplicationCount { get; set; }

    public NullableDateFilter? DateCreated { get; set; }

    public NullableDateFilter? DateModified { get; set; }

    public StringFilter? ModifiedBy { get; set; }

    public IEnumerable<Expression<Func<AdminPageDirectoryDto, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            // Each filter is bound to the DTO member of the same name. A new filterable column
            // needs both a property above and a line here, or its filter is never applied.
            bindings.Add(this.Name, x => x.Name);
            bindings.Add(this.Description, x => x.Description);
            bindings.Add(this.IsPersonal, x => x.IsPersonal);
            bindings.Add(this.OwnerName, x => x.OwnerName);
            bindings.Add(this.ApplicationCount, x => x.ApplicationCount);
            bindings.Add(this.DateCreated, x => x.DateCreated);
            bindings.Add(this.DateModified, x => x.DateModified);
            bindings.Add(this.ModifiedBy, x => x.ModifiedBy);
        });
}
