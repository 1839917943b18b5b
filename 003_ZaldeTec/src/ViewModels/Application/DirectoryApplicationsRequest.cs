/*
 * Request for searching and sorting the applications of a directory. Text search matches against
 * the entity's Name, and sorting applies ApplicationOrdering to ApplicationDto.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.Application;

public sealed record DirectoryApplicationsRequest
    : IQuerySearchFilter<Database.Entities.Application>, IOrderingRequest<ApplicationDto, ApplicationOrdering> {
    /// <inheritdoc/>
    public string? SearchText { get; init; }

    /// <inheritdoc/>
    public ApplicationOrdering[]? Sort { get; init; }

    /// <inheritdoc/>
    public IEnumerable<Expression<Func<Database.Entities.Application, string?>>> GetSearchProperties()
        => this.Props(x => x.Name);

    /// <summary>
    /// Turns a sortBy key into a single-column ordering. Matching is exact and case-sensitive, so
    /// "ownername", any unknown key, or null falls back to sorting by Name in the given direction.
    /// </summary>
    public static DirectoryApplicationsRequest FromParameters(SortDirection sortDirection, string sortBy,
        string? searchText)
        => new() {
            Sort = new ApplicationOrdering[] {
                sortBy switch {
                    "ownerName" => new ApplicationOrdering() { OwnerName = sortDirection },
                    "dateCreated" => new ApplicationOrdering() { DateCreated = sortDirection },
                    "dateModified" => new ApplicationOrdering() { DateModified = sortDirection },
                    _ => new ApplicationOrdering() { Name = sortDirection }
                }
            },
            SearchText = searchText
        };
}
