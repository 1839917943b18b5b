/*
 * Holds a sort direction for each sortable Restriction column and turns them into PropertySort
 * entries through the Bind extension, which pairs each direction with a key selector.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.License;

public record RestrictionOrdering : IQueryOrdering<Restriction>
{
    public SortDirection Name { get; set; }
    public SortDirection Description { get; set; }
    public SortDirection IsEnabled { get; set; }
    public SortDirection ApplicationName { get; set; }
    public SortDirection DirectoryName { get; set; }
    public SortDirection DateCreated { get; set; }
    public SortDirection CreatedBy { get; set; }
    public SortDirection DateModified { get; set; }
    public SortDirection ModifiedBy { get; set; }

    public IEnumerable<PropertySort<Restriction>> GetOrdering()
    {
        return this.Bind<Restriction>(bindings =>
        {
            // Text keys are normalised before sorting: null or whitespace-only values become null,
            // and others are trimmed and lowercased, so "  Beta " gets the key "beta", the same
            // key as "beta".
            bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
            bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(IsEnabled, x => x.IsEnabled);
            bindings.Add(ApplicationName, x => string.IsNullOrWhiteSpace(x.Application.Name) ? null : x.Application.Name.Trim().ToLower());
            bindings.Add(DirectoryName, x => string.IsNullOrWhiteSpace(x.Application.Directory.Name) ? null : x.Application.Directory.Name.Trim().ToLower());
            bindings.Add(DateCreated, x => x.DateCreated);
            // CreatedBy and ModifiedBy only map blank values to null and are neither trimmed nor
            // lowercased, so "alice" and "Alice" keep distinct sort keys.
            bindings.Add(CreatedBy, x => string.IsNullOrWhiteSpace(x.CreatedBy) ? null : x.CreatedBy);
            bindings.Add(DateModified, x => x.DateModified);
            bindings.Add(ModifiedBy, x => string.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy);
        });
    }
}
