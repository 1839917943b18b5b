/*
 * Filters by group name under the "UserGroup.Name" attribute in two forms. For relationship rows
 * it applies the shared string mapping to the linked UserGroup's Name. For users it builds a
 * CollectionFilterString over the Name of each entry in the user's UserGroups. The collection form
 * gives each operator its own collection meaning. The like, starts and ends families take one
 * value, in and notin take all values, and eq and neq pass the whole array. isnull and notnull
 * become an IsNullOrEmpty flag.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

internal class UserGroupNameFilterHandler : StringFilterHandlerBase<UserGroupRelationship>, ISecurityFilterHandler<UserGroupRelationship>
{
    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "UserGroup.Name";
    }

    protected override void Handle(QueryFilterExtension.EntityFilterContext<UserGroupRelationship> filterContext, SecurityFilter filter)
    {
        // The name is read through the relationship's UserGroup navigation.
        filterContext.Add(GetNameFilter(filter), e => e.UserGroup.Name);
    }
}

/// <summary>
/// Derives directly from ResourceFilterHandlerBase, not the string base, because it builds a
/// CollectionFilterString rather than a StringFilter.
/// </summary>
public sealed class UserGroupNameForZaldeTecUserFilterHandler : ResourceFilterHandlerBase<ZaldeTecUser>, ISecurityFilterHandler<ZaldeTecUser>
{
    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "UserGroup.Name";
    }

    protected override void Handle(QueryFilterExtension.EntityFilterContext<ZaldeTecUser> filterContext, SecurityFilter filter)
    {
        // The selector collects the Name of every relationship in the user's UserGroups, so the
        // filter judges the set of group names.
        filterContext.Add(GetCollectionFilterForGroupNames(filter), e => e.UserGroups.Select(ugr => ugr.Name));
    }

    private static CollectionFilterString GetCollectionFilterForGroupNames(SecurityFilter securityFilter)
    {
        // As in the string mapping, null and empty entries are removed first, and a null value
        // list becomes an empty array.
        var filterValues = securityFilter.Values?.Where(e => !e.IsNullOrEmpty()).ToArray() ?? [];
        // The first remaining value feeds the single-value operators. For example, values ["",
        // "ops"] give "ops" for like, and null when nothing remains.
        var filterValue = filterValues.Length > 0 ? filterValues[0] : null;
        
        // Unlike the string mapping, eq and neq receive the full value array, so values ["a", "b"]
        // with eq give Equal = ["a", "b"]. isnull sets IsNullOrEmpty to true and notnull sets it
        // to false. Unlisted operators throw NotSupportedException.
        var filter = securityFilter.FilterType switch
        {
            FilterType.like => new CollectionFilterString
            {
                ContainsAnyLikeSubstring = filterValue
            },
            FilterType.notlike => new CollectionFilterString
            {
                NotContainsAnyLikeSubstring = filterValue
            },
            FilterType.starts => new CollectionFilterString
            {
                StartsWith = filterValue
            },
            FilterType.notstarts => new CollectionFilterString
            {
                NotStartsWith = filterValue
            },
            FilterType.ends => new CollectionFilterString
            {
                EndsWith = filterValue
            },
            FilterType.notends => new CollectionFilterString
            {
                NotEndsWith = filterValue
            },
            FilterType.@in => new CollectionFilterString
            {
                ContainsAny = filterValues
            },
            FilterType.notin => new CollectionFilterString
            {
                NotContainsAny = filterValues
            },
            FilterType.isnull => new CollectionFilterString
            {
                IsNullOrEmpty = true
            },
            FilterType.@notnull => new CollectionFilterString
            {
                IsNullOrEmpty = false
            },
            FilterType.eq => new CollectionFilterString
            {
                Equal = filterValues
            },
            FilterType.neq => new CollectionFilterString
            {
                NotEqual = filterValues
            },
            _ => throw new NotSupportedException($"Фильтр типа '{securityFilter.FilterType}' не поддерживается для UserGroupName.")
        };
        return filter;
    }
}
