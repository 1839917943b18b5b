/*
 * Turns a security filter on the "Owner" attribute into a query condition. Equality and membership
 * operators (eq, neq, in, notin) compare the owner's id. Every other operator goes through the
 * inherited name mapping and is applied to the owner's user name, which is read as null when Owner
 * is null.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class OwnerResourceFilterHandler<T> : NameResourceFilterHandler<T> where T : IResourceWithOwner<int>
{
    public override bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "Owner";
    }

    protected override void Handle(QueryFilterExtension.EntityFilterContext<T> filterContext, SecurityFilter filter)
    {
        // These four operators compare the stored OwnerId rather than the user name, so they
        // return early.
        if (filter.FilterType == FilterType.@in ||
            filter.FilterType == FilterType.notin ||
            filter.FilterType == FilterType.eq ||
            filter.FilterType == FilterType.neq)
        {
            filterContext.Add(GetOwnerIdFilter(filter), e => e.OwnerId);
            return;
        }

        filterContext.Add(GetNameFilter(filter), e => e.Owner != null ? e.Owner.UserName : null);
    }

    private static StringFilter GetOwnerIdFilter(SecurityFilter securityFilter)
    {
        // Values are not filtered for empty strings here. An empty or null value list gives an
        // empty array, so eq and neq then throw when reading the first element.
        var filterValues = securityFilter.Values?.ToArray() ?? [];
        var filter = securityFilter.FilterType switch
        {
            FilterType.@in => new StringFilter { ContainsIn = filterValues },
            FilterType.notin => new StringFilter { NotContainsIn = filterValues },
            FilterType.eq => new StringFilter { Equal = filterValues[0] },
            FilterType.neq => new StringFilter { NotEqual = filterValues[0] },
            _ => throw new NotSupportedException($"Фильтр типа '{securityFilter.FilterType}' не поддерживается для OwnerId.")
        };
        return filter;
    }
}
