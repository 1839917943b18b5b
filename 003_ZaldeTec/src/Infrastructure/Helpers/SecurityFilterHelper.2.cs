/*
 * Prepares security filters for display: user-group filters that hold ids are rewritten to group
 * names through the users service, and filter lists are rendered as readable text. New values are
 * set on clones, so the caller's filter objects keep theirs.
 */
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using System.Text;

namespace ZaldeTec.Infrastructure.Helpers
{
	public static class SecurityFilterHelper
    {
        public static async Task<List<SecurityFilter>?> GetUpdatedUserFiltersAsync(IUsersService usersService, List<SecurityFilter>? userFilters)
        {
            // A null list comes back as null; otherwise the result has one entry per input, in the
            // same order.
            if (userFilters == null)
            {
                return null;
            }

            var newUserFilters = new List<SecurityFilter>(userFilters.Count);
            foreach (var filter in userFilters.Select(x => (SecurityFilter)x.Clone()))
            {
                // Only UserGroup.Id filters with concrete values are resolved; an empty list or
                // the "*" wildcard is kept as is.
                if (filter.Values.Count > 0
                    && !filter.Values.Contains("*")
                    && filter.Attribute == "UserGroup.Id")
                {
                    filter.Values = await usersService.GetGroupNamesByListIdsAsync(filter.Values);
                }
                newUserFilters.Add(filter);
            }


            return newUserFilters;
        }

        public static async Task<List<string>?> GetUpdatedUserFilterValuesAsync(IUsersService usersService,
            SecurityFilter? userFilter)
        {
            // Null, empty and wildcard filters return the original Values list itself, not a copy.
            if (userFilter == null || userFilter.Values.Count == 0 || userFilter.Values.Contains("*"))
            {
                return userFilter?.Values;
            }

            var cloneFilter = (SecurityFilter)userFilter.Clone();

            if (cloneFilter.Attribute == "UserGroup.Id")
            {
                cloneFilter.Values = await usersService
                    .GetGroupNamesByListIdsAsync(cloneFilter.Values);
            }

            return cloneFilter.Values;
        }



        public static string SecurityFiltersAsString(IEnumerable<SecurityFilter> securityFilters)
        {
            var securityFiltersString = new StringBuilder();
            foreach (var filter in securityFilters)
            {
                // Each filter is prefixed by a line break and its join word; for example, an
                // Or-joined filter starts a new line with OR, followed by its attribute, filter
                // type and comma-separated values.
                securityFiltersString
                    .Append(filter.Join switch
                    {
                        FilterJoinType.And => $"{Environment.NewLine}AND ",
                        FilterJoinType.Or => $"{Environment.NewLine}OR ",
                        _ => string.Empty
                    })
                    .Append($"{filter.Attribute} {filter.FilterType} {string.Join(", ", filter.Values)}");
            }

            return securityFiltersString.ToString();
        }
    }
}
