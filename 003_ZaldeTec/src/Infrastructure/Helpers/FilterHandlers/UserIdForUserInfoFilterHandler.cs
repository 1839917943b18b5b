/*
 * Maps security filters on the "Id" attribute of UserInfo to a StringFilter on UserId. It covers
 * equality, set, substring, prefix, suffix and null checks. Any other filter type throws
 * NotSupportedException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

internal class UserIdForUserInfoFilterHandler : StringFilterHandlerBase<UserInfo>, ISecurityFilterHandler<UserInfo>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "Id";

    protected override void Handle(EntityFilterContext<UserInfo> filterContext,
        SecurityFilter filter)
    {
        filterContext.Add(GetIdFilter(filter), e => e.UserId);
    }

    private static StringFilter GetIdFilter(SecurityFilter securityFilter)
    {
        // Null and empty values are dropped, and a null Values list becomes an empty array.
        var filterValues = securityFilter.Values?.Where(e => !e.IsNullOrEmpty()).ToArray() ?? Array.Empty<string>();
        // Only the first non-empty value feeds the single-value operators, so eq with ["", "a",
        // "b"] compares against "a" alone. With no values left, filterValue is null.
        var filterValue = filterValues.Length > 0 ? filterValues[0] : null;
        // isnull and notnull reuse Equal and NotEqual with null rather than a separate flag. With
        // no values, in and notin receive an empty array.
        return securityFilter.FilterType switch
        {
            FilterType.eq => new StringFilter { Equal = filterValue },
            FilterType.neq => new StringFilter { NotEqual = filterValue },
            FilterType.@in => new StringFilter { ContainsIn = filterValues },
            FilterType.notin => new StringFilter { NotContainsIn = filterValues },
            FilterType.like => new StringFilter { Contains = filterValue },
            FilterType.notlike => new StringFilter { NotContains = filterValue },
            FilterType.starts => new StringFilter { StartsWith = filterValue },
            FilterType.notstarts => new StringFilter { NotStartsWith = filterValue },
            FilterType.ends => new StringFilter { EndsWith = filterValue },
            FilterType.notends => new StringFilter { NotEndsWith = filterValue },
            FilterType.isnull => new StringFilter { Equal = null },
            FilterType.@notnull => new StringFilter { NotEqual = null },
            _ => throw new NotSupportedException($"Фильтр типа '{securityFilter.FilterType}' не поддерживается для Id.")
        };
    }
}
