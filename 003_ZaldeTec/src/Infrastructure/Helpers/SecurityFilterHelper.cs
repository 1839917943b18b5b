/*
 * Prepares security filters for display: filters on the "UserGroup.Id" attribute have their ID
 * values swapped for group names from the users service. Swapping is done on clones, by assigning
 * a new list to the clone's Values. Filters can then be rendered as text lines linked by AND or
 * OR.
 */
using ZaldeTec.CloneExtensions;

using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;

using System.Text;

namespace ZaldeTec.Infrastructure.Helpers;

public static class SecurityFilterHelper
{
    public static async Task<List<SecurityFilter>?> GetUpdatedUserFiltersAsync(IUsersService usersService, List<SecurityFilter>? userFilters)
    {
        if (userFilters == null)
        {
            return null;
        }

        var securityFilters = new List<SecurityFilter>();

        foreach (var cloneFilter in userFilters.Select(x => x.Clone()))
        {
            // Empty lists and lists holding the wildcard "*" are kept as they are, since there are
            // no IDs to resolve. Filters on other attributes are added as plain clones.
            if (cloneFilter.Values.Count > 0 && !cloneFilter.Values.Contains("*") && cloneFilter.Attribute == "UserGroup.Id")
            {
                cloneFilter.Values = await usersService.GetGroupNamesByListIdsAsync(cloneFilter.Values);
            }

            securityFilters.Add(cloneFilter);
        }

        return securityFilters;
    }

    public static async Task<List<string>?> GetUpdatedUserFilterValuesAsync(IUsersService usersService, SecurityFilter? userFilter)
    {
        // A null filter returns null. Empty or wildcard values return the input's own list, not a
        // copy.
        if (userFilter == null || userFilter.Values.Count == 0 || userFilter.Values.Contains("*"))
        {
            return userFilter?.Values;
        }

        var clone = userFilter.Clone();

        if (clone.Attribute == "UserGroup.Id")
        {
            clone.Values = await usersService.GetGroupNamesByListIdsAsync(clone.Values);
        }

        return clone.Values;
    }

    public static string SecurityFiltersAsString(IEnumerable<SecurityFilter> securityFilters)
    {
        var sb = new StringBuilder();

        foreach (var securityFilter in securityFilters)
        {
            // A join other than And or Or adds no prefix. For example, [Name Equals a,b with no
            // join; UserGroup.Id In x with And] gives "Name Equals a, b\nAND UserGroup.Id In x".
            sb.Append(securityFilter.Join switch
            {
                FilterJoinType.And => "\nAND ",
                FilterJoinType.Or => "\nOR ",
                _ => string.Empty
            });

            sb.Append($"{securityFilter.Attribute} {securityFilter.FilterType} {string.Join(", ", securityFilter.Values ?? new List<string>())}");
        }

        return sb.ToString();
    }
}
