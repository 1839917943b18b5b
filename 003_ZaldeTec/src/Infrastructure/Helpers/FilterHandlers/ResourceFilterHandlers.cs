/*
 * Provides the base classes for the filter handlers. ResourceFilterHandlerBase exposes a
 * task-returning entry point that runs a synchronous Handle step. StringFilterHandlerBase adds a
 * helper that maps each supported filter operator onto a StringFilter. Subclasses pick the entity
 * property and pass this mapping to the context.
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
using System.Linq.Expressions;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public abstract class ResourceFilterHandlerBase<T>
{
    /// <summary>
    /// HandleAsync is not an async method, so an exception from Handle is thrown to the caller
    /// directly instead of being stored in the returned task.
    /// </summary>
    public Task HandleAsync(QueryFilterExtension.EntityFilterContext<T> filterContext, SecurityFilter filter)
    {
        Handle(filterContext, filter);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Subclasses register their condition by calling Add on the given context with a filter and a
    /// property selector.
    /// </summary>
    protected abstract void Handle(QueryFilterExtension.EntityFilterContext<T> filterContext, SecurityFilter filter);
}

public abstract class StringFilterHandlerBase<T> : ResourceFilterHandlerBase<T>
{
    protected static StringFilter GetNameFilter(SecurityFilter securityFilter)
    {
        // Null and empty strings are dropped first. A null value list, or one holding only empty
        // strings, leaves an empty array.
        var filterValues = securityFilter.Values?.Where(e => !e.IsNullOrEmpty()).ToArray() ?? [];
        // Single-value operators take only the first remaining value, or null when none remains.
        // For example, values ["", "a", "b"] give "a" for eq, like or starts, but ["a", "b"] for
        // in and notin.
        var filterValue = filterValues.Length > 0 ? filterValues[0] : null;
        
        // isnull and notnull ignore the values and compare with null. Any operator not listed
        // throws NotSupportedException.
        var filter = securityFilter.FilterType switch
        {
            FilterType.eq => new StringFilter
            {
                Equal = filterValue
            },
            FilterType.neq => new StringFilter
            {
                NotEqual = filterValue
            },
            FilterType.@in => new StringFilter
            {
                ContainsIn = filterValues
            },
            FilterType.notin => new StringFilter
            {
                NotContainsIn = filterValues
            },
            FilterType.like => new StringFilter
            {
                Contains = filterValue
            },
            FilterType.notlike => new StringFilter
            {
                NotContains = filterValue
            },
            FilterType.starts => new StringFilter
            {
                StartsWith = filterValue
            },
            FilterType.notstarts => new StringFilter
            {
                NotStartsWith = filterValue
            },
            FilterType.ends => new StringFilter
            {
                EndsWith = filterValue
            },
            FilterType.notends => new StringFilter
            {
                NotEndsWith = filterValue
            },
            FilterType.isnull => new StringFilter
            {
                Equal = null
            },
            FilterType.@notnull => new StringFilter
            {
                NotEqual = null
            },
            _ => throw new NotSupportedException($"Фильтр типа '{securityFilter.FilterType}' не поддерживается для Name.")
        };
        return filter;
    }
}
