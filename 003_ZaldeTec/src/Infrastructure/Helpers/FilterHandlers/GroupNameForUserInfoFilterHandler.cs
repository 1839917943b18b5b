/*
 * Applies security filters on "UserGroup.Name" to UserInfo rows. CanHandle picks the filter by its
 * attribute, and Handle builds a CollectionFilterString from the filter type and values. That
 * filter is paired with the names of all groups of the linked user. Any filter type not listed in
 * the switch raises NotSupportedException.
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

public sealed class GroupNameForUserInfoFilterHandler : ResourceFilterHandlerBase<UserInfo>, ISecurityFilterHandler<UserInfo>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "UserGroup.Name";

    protected override void Handle(EntityFilterContext<UserInfo> filterContext,
        SecurityFilter filter)
    {
        filterContext.Add(GetCollectionFilterForGroupNames(filter), e => e.User.UserGroups.Select(ugr => ugr.Name));
    }

    private static CollectionFilterString GetCollectionFilterForGroupNames(SecurityFilter securityFilter)
    {
        // Null and empty strings are dropped, and a null Values list becomes an empty array, so
        // the steps below never see a null list.
        var filterValues = securityFilter.Values?.Where(e => !e.IsNullOrEmpty()).ToArray() ?? Array.Empty<string>();
        // The single-value operators use only the first remaining value, while in, notin, eq and
        // neq use all of them, and isnull and notnull ignore the values. For example, Values ["",
        // "Admins", "Ops"] with starts gives StartsWith "Admins", and with in gives ContainsAny
        // ["Admins", "Ops"]. With no values left, filterValue is null.
        var filterValue = filterValues.Length == 0 ? null : filterValues[0];

        return securityFilter.FilterType switch
        {
            FilterType.like => new CollectionFilterString { ContainsAnyLikeSubstring = filterValue },
            FilterType.notlike => new CollectionFilterString { NotContainsAnyLikeSubstring = filterValue },
            FilterType.starts => new CollectionFilterString { StartsWith = filterValue },
            FilterType.notstarts => new CollectionFilterString { NotStartsWith = filterValue },
            FilterType.ends => new CollectionFilterString { EndsWith = filterValue },
            FilterType.notends => new CollectionFilterString { NotEndsWith = filterValue },
            FilterType.@in => new CollectionFilterString { ContainsAny = filterValues },
            FilterType.notin => new CollectionFilterString { NotContainsAny = filterValues },
            FilterType.isnull => new CollectionFilterString { IsNullOrEmpty = true },
            FilterType.@notnull => new CollectionFilterString { IsNullOrEmpty = false },
            FilterType.eq => new CollectionFilterString { Equal = filterValues },
            FilterType.neq => new CollectionFilterString { NotEqual = filterValues },
            _ => throw new NotSupportedException(
                $"Фильтр типа '{securityFilter.FilterType}' не поддерживается для UserGroupName.")
        };
    }
}
