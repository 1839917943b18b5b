/*
 * Carries paging, search text, sort and filter input for user group lists, and GetSearchProperties
 * returns Name and Description as the searchable string properties.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.UserGroupDTOs;

namespace ZaldeTec.ViewModels.UserGroup;

public sealed record UserGroupPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    UserGroupDtoOrdering[]? Sort,
    UserGroupDtoFilter? Filters) : IFullRequest<UserGroupDto, UserGroupDtoFilter, UserGroupDtoOrdering>
{
    public IEnumerable<Expression<Func<UserGroupDto, string?>>> GetSearchProperties() =>
        this.Props(x => x.Name, x => x.Description);
}
