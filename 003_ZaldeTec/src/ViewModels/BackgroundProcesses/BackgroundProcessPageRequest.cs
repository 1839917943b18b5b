/*
 * Carries paging, free-text search, sort and filter input for the background process list, and
 * names the DTO members the search text is checked against.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.BackgroundProcesses;

public record BackgroundProcessPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    BackgroundProcessOrdering[]? Sort,
    BackgroundProcessFilter? Filters)
    : IFullRequest<IBackgroundProcessDto, BackgroundProcessFilter, BackgroundProcessOrdering>
{
    /// <summary>
    /// Each selector calls ToString so that Type, Status and Id can all be searched as strings.
    /// </summary>
    public IEnumerable<Expression<Func<IBackgroundProcessDto, string>>> GetSearchProperties()
    {
        return this.Props(
            x => x.Type.ToString(),
            x => x.Status.ToString(),
            x => x.Id.ToString());
    }
}
