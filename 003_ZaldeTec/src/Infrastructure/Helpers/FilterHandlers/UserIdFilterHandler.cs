/*
 * Lets security filters on the "Id" attribute restrict users by their Id property. It maps
 * operators with its own private helper, which covers the same twelve operators in the same way as
 * the name mapping in StringFilterHandlerBase. An id can thus be matched exactly, by set
 * membership, by substring, prefix or suffix, or checked for null. Only the exception message
 * names Id instead of Name.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Interfaces;

// ReSharper disable once CheckNamespace
namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

internal class UserIdFilterHandler : StringFilterHandlerBase<ZaldeTecUser>, ISecurityFilterHandler<ZaldeTecUser>
{
    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "Id";
    }

    protected override void Handle(QueryFilterExtension.EntityFilterContext<ZaldeTecUser> filterContext, SecurityFilter filter)
    {
        // The filter is built by this class's own GetIdFilter and applied to the user's Id.
        filterContext.Add(GetIdFilter(filter), e => e.Id);
    }

    /// <summary>
    /// The operator names are fully qualified because this file does not import
    /// ZaldeTec.Core.Enums.
    /// </summary>
    private static StringFilter GetIdFilter(SecurityFilter securityFilter)
    {
        // Null and empty values are dropped, so a null list or one holding only empty strings
        // gives an empty array, and in then receives no ids.
        var filterValues = securityFilter.Values?.Where(e => !e.IsNullOrEmpty()).ToArray() ?? [];
        // eq, neq, like, notlike and the starts/ends operators use only this first value. For
        // example, values ["", "42", "43"] give Equal = "42" for eq, but ContainsIn = ["42", "43"]
        // for in.
        var filterValue = filterValues.Length > 0 ? filterValues[0] : null;
        // isnull and notnull ignore the values and compare Id with null. Any other operator throws
        // NotSupportedException with a message naming Id.
        var filter = securityFilter.FilterType switch
        {
            ZaldeTec.Core.Enums.FilterType.eq => new StringFilter
            {
                Equal = filterValue
            },
            ZaldeTec.Core.Enums.FilterType.neq => new StringFilter
            {
                NotEqual = filterValue
            },
            ZaldeTec.Core.Enums.FilterType.@in => new StringFilter
            {
                ContainsIn = filterValues
            },
            ZaldeTec.Core.Enums.FilterType.notin => new StringFilter
            {
                NotContainsIn = filterValues
            },
            ZaldeTec.Core.Enums.FilterType.like => new StringFilter
            {
                Contains = filterValue
            },
            ZaldeTec.Core.Enums.FilterType.notlike => new StringFilter
            {
                NotContains = filterValue
            },
            ZaldeTec.Core.Enums.FilterType.starts => new StringFilter
            {
                StartsWith = filterValue
            },
            ZaldeTec.Core.Enums.FilterType.notstarts => new StringFilter
            {
                NotStartsWith = filterValue
            },
            ZaldeTec.Core.Enums.FilterType.ends => new StringFilter
            {
                EndsWith = filterValue
            },
            ZaldeTec.Core.Enums.FilterType.notends => new StringFilter
            {
                NotEndsWith = filterValue
            },
            ZaldeTec.Core.Enums.FilterType.isnull => new StringFilter
            {
                Equal = null
            },
            ZaldeTec.Core.Enums.FilterType.@notnull => new StringFilter
            {
                NotEqual = null
            },
            _ => throw new NotSupportedException($"Фильтр типа '{securityFilter.FilterType}' не поддерживается для Id.")
        };
        return filter;
    }
}
