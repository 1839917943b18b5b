using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.ApplicationDTOs;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Request of a page of the admin page's application list.
/// </summary>
public sealed record ApplicationPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    AdminApplicationOrdering[]? Sort,
    ApplicationFilter? Filters) : IFullRequest<AdminPageApplicationDto, ApplicationFilter, AdminApplicationOrdering>
{
    /// <summary>
    /// Search text is matched against Name and Description.
    /// </summary>
    public IEnumerable<System.Linq.Expressions.Expression<Func<AdminPageApplicationDto, string>>> GetSearchProperties()
        => this.Props(
                x => x.Name,
                x => x.Description
            );
}
