/*
 * Page request for user groups that carries paging, search text, sort and filter inputs.
 * GetSearchProperties passes Name and Description to Props as the search properties.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.UserGroupDTOs;

namespace ZaldeTec.ViewModels.Audit;

public sealed record UserGroupPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    UserGroupDtoOrdering[]? Sort,
    UserGroupDtoFilter? Filters)
    : IFullRequest<UserGroupDto, UserGroupDtoFilter, UserGroupDtoOrdering>
{
    public IEnumerable<Expression<Func<UserGroupDto, string?>>> GetSearchProperties()
    {
        return this.Props([x => x.Name, x => x.Description]);
    }
}
