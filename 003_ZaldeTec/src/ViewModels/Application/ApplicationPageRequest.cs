using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.ApplicationDTOs;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Page request of the admin list of all applications: page, search text, filters
/// (<see cref="ApplicationFilter"/>) and sorting (<see cref="AdminApplicationOrdering"/>).
/// </summary>
public sealed record ApplicationPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    AdminApplicationOrdering[]? Sort,
    ApplicationFilter? Filters) : IFullRequest<AdminPageApplicationDto, ApplicationFilter, AdminApplicationOrdering>
{
    /// <summary>
    /// Search text is matched against the name and the description; other columns are reachable
    /// through filters.
    /// </summary>
    public IEnumerable<Expression<Func<AdminPageApplicationDto, string?>>> GetSearchProperties()
        => this.Props(x => x.Name, x => x.Description);
}
