/*
 * Describes the paged list request and sort options for restrictions. RestrictionPageRequest
 * carries the page number and size, search text, sort array and filters. GetSearchProperties uses
 * Props to name Name and Description as the entity fields that the search text is matched against.
 * RestrictionOrdering holds one SortDirection per sortable column. GetOrdering uses Bind to pair
 * each direction with a key selector on the Restriction entity, so that each DTO-level sort choice
 * becomes an expression over entity fields.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Restrictions;

/// <summary>
///     A paged restriction filter.
/// </summary>
/// <param name="PageNumber">The page number.</param>
/// <param name="PageSize">The page size.</param>
/// <param name="SearchText">The search text value.</param>
/// <param name="Sort">The properties to sort by.</param>
/// <param name="Filters">The current filter values.</param>
public sealed record RestrictionPageRequest(
        int? PageNumber,
        int? PageSize,
        string SearchText,
        RestrictionOrdering[] Sort,
        RestrictionFilter Filters)
    : IFullRequest<Restriction, RestrictionFilter, RestrictionOrdering>
{
    /// <inheritdoc cref="IPagingRequest.PageNumber" />
    public int? PageNumber { get; init; } = PageNumber;

    /// <inheritdoc cref="IPagingRequest.PageSize" />
    public int? PageSize { get; init; } = PageSize;

    /// <inheritdoc cref="ISearchRequest.SearchText" />
    public string SearchText { get; init; } = SearchText;

    /// <inheritdoc cref="IOrderingRequest{TEntity,TOrdering}.Sort" />
    public RestrictionOrdering[] Sort { get; init; } = Sort;

    /// <inheritdoc cref="IFilterRequest{TEntity,TFilter}.Filters" />
    public RestrictionFilter Filters { get; init; } = Filters;

    /// <inheritdoc />
    public IEnumerable<Expression<Func<Restriction, string>>> GetSearchProperties()
        => this.Props(
            x => x.Name,
            x => x.Description);
}

/// <summary>
///     A restriction ordering.
/// </summary>
public record RestrictionOrdering : IQueryOrdering<Restriction>
{
    /// <inheritdoc cref="RestrictionDto.Name" />
    public SortDirection Name { get; set; }

    /// <inheritdoc cref="RestrictionDto.Description" />
    public SortDirection Description { get; set; }

    /// <inheritdoc cref="RestrictionDto.IsEnabled" />
    public SortDirection IsEnabled { get; set; }

    /// <inheritdoc cref="RestrictionDto.ApplicationName" />
    public SortDirection ApplicationName { get; set; }

    /// <inheritdoc cref="RestrictionDto.DirectoryName" />
    public SortDirection DirectoryName { get; set; }

    /// <inheritdoc cref="RestrictionDto.DateCreated" />
    public SortDirection DateCreated { get; set; }

    /// <inheritdoc cref="RestrictionDto.CreatedBy" />
    public SortDirection CreatedBy { get; set; }

    /// <inheritdoc cref="RestrictionDto.DateModified" />
    public SortDirection DateModified { get; set; }

    /// <inheritdoc cref="RestrictionDto.ModifiedBy" />
    public SortDirection ModifiedBy { get; set; }

    /// <inheritdoc />
    public IEnumerable<PropertySort<Restriction>> GetOrdering()
        =>
            this.Bind(bindings =>
            {
                // Text keys are trimmed and lowercased so that sorting ignores case and
                // surrounding spaces. For example, "  Alpha" and "alpha" both give the key
                // "alpha". Null, empty or whitespace-only values become null, so those rows share
                // a single key instead of sorting by their whitespace.
                bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
                bindings.Add(Description,
                    x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
                // Boolean and date columns need no normalising, so they are used as stored.
                bindings.Add(IsEnabled, x => x.IsEnabled);
                // ApplicationName reads through the Application navigation, and DirectoryName goes
                // one level deeper to Application.Directory.
                bindings.Add(ApplicationName,
                    x => string.IsNullOrWhiteSpace(x.Application.Name) ? null : x.Application.Name.Trim().ToLower());
                bindings.Add(DirectoryName,
                    x => string.IsNullOrWhiteSpace(x.Application.Directory.Name)
                        ? null
                        : x.Application.Directory.Name.Trim().ToLower());
                bindings.Add(DateCreated, x => x.DateCreated);
                // CreatedBy and ModifiedBy only turn blank values into null. Unlike the other text
                // keys they are not trimmed or lowercased, so they sort as stored.
                bindings.Add(CreatedBy, x => string.IsNullOrWhiteSpace(x.CreatedBy) ? null : x.CreatedBy);
                bindings.Add(DateModified, x => x.DateModified);
                bindings.Add(ModifiedBy, x => string.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy);
            });
}
