/*
 * Turns the per-column sort directions of the admin page's folder list into sort keys over
 * AdminPageDirectoryDto. GetOrdering gives the Bind extension a callback that pairs each
 * SortDirection with a key selector, and returns the PropertySort sequence Bind builds. Text keys
 * are normalised before they are compared; flags, counts and dates are used as they are.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.DirectoriesDTOs;

namespace ZaldeTec.ViewModels.Directory;

/// <summary>
/// Sort order of the admin page's folder list.
/// </summary>
public record DirectoryOrdering : IQueryOrdering<AdminPageDirectoryDto>
{
    public SortDirection Name { get; set; }

    public SortDirection Description { get; set; }

    public SortDirection IsPersonal { get; set; }

    public SortDirection OwnerName { get; set; }

    public SortDirection ApplicationCount { get; set; }

    public SortDirection DateCreated { get; set; }

    public SortDirection DateModified { get; set; }

    public SortDirection ModifiedBy { get; set; }

    public IEnumerable<PropertySort<AdminPageDirectoryDto>> GetOrdering() =>
        this.Bind(bindings =>
        {
            // Blank texts sort as null; others compare trimmed and lowercased.
            bindings.Add(this.Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
            // For example, " Alpha " and "alpha" both give the key "alpha" and tie, while "   "
            // gives null.
            bindings.Add(this.Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(this.IsPersonal, x => x.IsPersonal);
            bindings.Add(this.OwnerName, x => string.IsNullOrWhiteSpace(x.OwnerName) ? null : x.OwnerName.Trim().ToLower());
            // Counts and dates keep their own types, so they compare by value and not as text.
            bindings.Add(this.ApplicationCount, x => x.ApplicationCount);
            bindings.Add(this.DateCreated, x => x.DateCreated);
            bindings.Add(this.DateModified, x => x.DateModified);
            bindings.Add(this.ModifiedBy, x => string.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy.Trim().ToLower());
        });
}
