/*
 * Turns ordering specifications into OrderBy/ThenBy chains on an IQueryable. ApplyOrdering
 * flattens every ordering into a list of sorts and splits each combined SortDirection into a plain
 * direction and a null-placement mode. The first sort starts the chain and later sorts extend it.
 * In-memory queries are sorted as enumerables and wrapped back with AsQueryable. On the PostgreSQL
 * EF provider, string keys are wrapped in a "C" collation so they compare in byte order.
 */
using System.Collections;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;
using System.Reflection;

namespace ZaldeTec.Core.Extensions;

//Сортировка IQueryable
public static class IQueryableSortingExtensions
{
    /// <summary>
    /// Compared ordinally with IDatabaseProvider.Name. Only an exact match turns on the collation
    /// wrapping.
    /// </summary>
    private const string PostgresProviderName = "Npgsql.EntityFrameworkCore.PostgreSQL";
    /// <summary>
    /// PostgreSQL's "C" collation compares by byte values rather than by locale rules.
    /// </summary>
    private const string PostgresOrdinalCollation = "C";

    /// <summary>
    /// Resolved once by reflection: the generic Collate overload taking DbFunctions, a value and a
    /// collation string. Single throws during type initialisation if no overload, or more than one,
    /// matches.
    /// </summary>
    private static readonly MethodInfo CollateMethod = typeof(RelationalDbFunctionsExtensions)
        .GetMethods(BindingFlags.Public | BindingFlags.Static)
        .Single(m => m.Name == nameof(RelationalDbFunctionsExtensions.Collate)
                     && m.IsGenericMethodDefinition
                     && m.GetParameters() is { Length: 3 } parameters
                     && parameters[0].ParameterType == typeof(DbFunctions)
                     && parameters[2].ParameterType == typeof(string));

    /// <summary>
    /// Supplies the static EF.Functions value as the first argument of the Collate extension call.
    /// </summary>
    private static readonly PropertyInfo EfFunctionsProperty =
        typeof(EF).GetProperty(nameof(EF.Functions), BindingFlags.Public | BindingFlags.Static)!;

    public static IQueryable<T> ApplyOrdering<T>(this IQueryable<T> query, IEnumerable<IQueryOrdering<T>>? sort)
    {
        if (sort == null) return query;

        // Null orderings are skipped. One ordering may yield several sorts, and they keep their
        // sequence.
        var propertySorts = sort.Where(x => x != null)
            .SelectMany(x => x.GetOrdering())
            .ToList();

        // With no sorts, no OrderBy is added and the provider's own order stays in place.
        if (propertySorts.Count == 0) return query;

        // LINQ-to-objects sources skip the provider lookup and the Collate call, which exist only
        // for EF.
        if (IsEnumerableQuery(query.Provider))
        {
            var enumerableSorted =
                query.AsEnumerable().ApplyOrdering(propertySorts);
            return enumerableSorted.AsQueryable();
        }

        // Non-EF providers give a null name, so isPostgres is false and the keys are used
        // unchanged.
        bool isPostgres = string.Equals(
            GetDatabaseProviderName(query),
            PostgresProviderName,
            StringComparison.Ordinal);

        var index = 0;
        foreach (var sortExpression in propertySorts)
        {
            // Example: ASC_NULLS_LAST gives NullsLast and ASC. DESC_NULLS_FIRST gives Default and
            // DESC, which is a plain OrderByDescending.
            OrderMode orderMode = DefineOrderMode(sortExpression.Direction);
            SortDirection directionOnly = ExtractOnlyDirection(sortExpression.Direction);

            // Only keys whose body is a string are collated. Numeric or date keys go through
            // unchanged.
            if (isPostgres && TryGetStringKeySelector(sortExpression.Expression, out var stringKeySelector))
            {
                var collatedSelector = BuildPostgresOrdinalKeySelector(stringKeySelector!);
                // index == 0 selects OrderBy. Every later sort becomes a ThenBy on the chain built
                // so far.
                query = ApplyOrdering(query, collatedSelector, orderMode, directionOnly, index == 0);
            }
            else
            {
                query = ApplyOrdering(query, sortExpression.Expression, orderMode, directionOnly, index == 0);
            }

            index++;
        }

        return query;
    }

    public static IQueryable<T> ApplyOrdering<T, TOrdering>(this IQueryable<T> query, IOrderingRequest<T, TOrdering>? sort)
        where TOrdering : IQueryOrdering<T>
    {
        // OfType both casts each element and drops null elements.
        return sort?.Sort != null ? query.ApplyOrdering(sort.Sort.OfType<IQueryOrdering<T>>()) : query;
    }

    /// <summary>
    /// In NullsLast mode, the query is sorted first on the result of keySelector.Replace(x =&gt; x
    /// == null) and then on the key itself.
    /// </summary>
    public static IOrderedQueryable<T> OrderBy<T, K>(this IQueryable<T> query, Expression<Func<T, K>> keySelector,
        OrderMode orderMode) =>
        orderMode switch
        {
            OrderMode.Default => query.OrderBy(keySelector),
            OrderMode.NullsLast => query
                .OrderBy(keySelector.Replace(x => x == null))
                .ThenBy(keySelector),
            _ => query as IOrderedQueryable<T>
        };

    public static IOrderedQueryable<T> ThenBy<T, K>(this IOrderedQueryable<T> query, Expression<Func<T, K>> keySelector,
        OrderMode orderMode) =>
        orderMode switch
        {
            OrderMode.Default => query.ThenBy(keySelector),
            OrderMode.NullsLast => query
                .ThenBy(keySelector.Replace(x => x == null))
                .ThenBy(keySelector),
            _ => query
        };

    /// <summary>
    /// In descending NullsLast mode the first pass still uses ascending OrderBy. Only the key pass
    /// is reversed, so null placement does not flip with the direction.
    /// </summary>
    public static IOrderedQueryable<T> OrderByDescending<T, K>(this IQueryable<T> query,
        Expression<Func<T, K>> keySelector, OrderMode orderMode) =>
        orderMode switch
        {
            OrderMode.Default => query.OrderByDescending(keySelector),
            OrderMode.NullsLast => query
                .OrderBy(keySelector.Replace(x => x == null))
                .ThenByDescending(keySelector),
            _ => query as IOrderedQueryable<T>
        };

    public static IOrderedQueryable<T> ThenByDescending<T, K>(this IOrderedQueryable<T> query,
        Expression<Func<T, K>> keySelector, OrderMode orderMode) =>
        orderMode switch
        {
            OrderMode.Default => query.ThenByDescending(keySelector),
            OrderMode.NullsLast => query
                .ThenBy(keySelector.Replace(x => x == null))
                .ThenByDescending(keySelector),
            _ => query
        };

    /// <summary>
    /// Only the *_NULLS_LAST values get the extra null-test pass.
    /// </summary>
    private static OrderMode DefineOrderMode(SortDirection direction)
    {
        return direction switch
        {
            SortDirection.DESC_NULLS_LAST or SortDirection.ASC_NULLS_LAST => OrderMode.NullsLast,
            _ => OrderMode.Default
        };
    }

    /// <summary>
    /// Drops the null-placement part and keeps only ASC or DESC. Plain ASC and DESC pass through as
    /// they are.
    /// </summary>
    private static SortDirection ExtractOnlyDirection(SortDirection sortDirection)
    {
        return sortDirection switch
        {
            SortDirection.DESC_NULLS_LAST or SortDirection.DESC_NULLS_FIRST => SortDirection.DESC,
            SortDirection.ASC_NULLS_LAST or SortDirection.ASC_NULLS_FIRST => SortDirection.ASC,
            _ => sortDirection
        };
    }

    /// <summary>
    /// Boxing into Func&lt;T, object&gt; adds Convert nodes to object, which are peeled off here.
    /// Example: x =&gt; (object)x.Name yields x =&gt; x.Name and true. A key of type int stays
    /// non-string and returns false.
    /// </summary>
    internal static bool TryGetStringKeySelector<T>(this Expression<Func<T, object>> expression,
        out Expression<Func<T, string>>? keySelector)
    {
        Expression body = expression.Body;

        while (body is UnaryExpression unaryExpression &&
               unaryExpression.Type == typeof(object) &&
               unaryExpression.NodeType is ExpressionType.Convert or ExpressionType.ConvertChecked)
        {
            body = unaryExpression.Operand;
        }

        if (body.Type == typeof(string))
        {
            keySelector = Expression.Lambda<Func<T, string>>(body, expression.Parameters);
            return true;
        }

        keySelector = null;
        return false;
    }

    /// <summary>
    /// When first is false the query must already be ordered. The cast relies on the earlier call
    /// in the loop having returned an IOrderedQueryable.
    /// </summary>
    private static IQueryable<T> ApplyOrdering<T, TKey>(
        IQueryable<T> query,
        Expression<Func<T, TKey>> keySelector,
        OrderMode orderMode,
        SortDirection directionOnly,
        bool first) =>
        first
            ? directionOnly switch
            {
                SortDirection.DESC => query.OrderByDescending(keySelector, orderMode),
                SortDirection.ASC => query.OrderBy(keySelector, orderMode),
                _ => query
            }
            : directionOnly switch
            {
                SortDirection.DESC => (query as IOrderedQueryable<T>)!.ThenByDescending(keySelector, orderMode),
                SortDirection.ASC => (query as IOrderedQueryable<T>)!.ThenBy(keySelector, orderMode),
                _ => query
            };

    private static bool IsEnumerableQuery(System.Linq.IQueryProvider queryProvider)
    {
        // A prefix match also covers generic names such as EnumerableQuery`1.
        return queryProvider.GetType().FullName?.StartsWith("System.Linq.EnumerableQuery", StringComparison.Ordinal) == true;
    }

    private static string? GetDatabaseProviderName<T>(IQueryable<T> query)
    {
        string? providerName = TryGetDatabaseProviderName(query.Provider);

        if (providerName != null)
        {
            return providerName;
        }

        // Falls back to asking the query object itself for EF services when its provider does not
        // expose them.
        return (query as IInfrastructure<IServiceProvider>)?.Instance.GetService<IDatabaseProvider>()?.Name;
    }

    private static string? TryGetDatabaseProviderName(System.Linq.IQueryProvider queryProvider)
    {
        return (queryProvider as IInfrastructure<IServiceProvider>)?.Instance.GetService<IDatabaseProvider>()?.Name;
    }

    /// <summary>
    /// Example: x =&gt; x.Name becomes x =&gt; EF.Functions.Collate(x.Name, "C"), reusing the
    /// original parameter so the lambda stays bound.
    /// </summary>
    private static Expression<Func<T, string>> BuildPostgresOrdinalKeySelector<T>(
        Expression<Func<T, string>> keySelector)
    {
        var collateCall = Expression.Call(
            CollateMethod.MakeGenericMethod(typeof(string)),
            Expression.Property(null, EfFunctionsProperty),
            keySelector.Body,
            Expression.Constant(PostgresOrdinalCollation)
        );

        return Expression.Lambda<Func<T, string>>(collateCall, keySelector.Parameters);
    }
}
