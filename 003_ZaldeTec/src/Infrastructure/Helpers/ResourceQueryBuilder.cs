/*
 * Builds EF Core queries over the set for entity type T. Each query is restricted by security
 * filters that ResourceQueryFilterFactory turns into a filter using the shared FilterContext, and
 * ApplyFilter applies that filter. RunQuery loads matching entities as IResource<int> and logs the
 * SQL and its timing. RunQueryNames projects one string property. ConstructorWhereAndSelectAsync
 * projects an attribute value paired with Id into distinct records. Projections are expression
 * trees built from property names, so the names must exist on T at runtime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using ZaldeTec.Services;

namespace ZaldeTec.Infrastructure.Helpers;

public class ResourceQueryBuilder
{
    private readonly FilterContext _filterContext;

    private readonly ResourceQueryFilterFactory _resourceQueryFilterFactory;

    public ResourceQueryBuilder(FilterContext filterContext, ResourceQueryFilterFactory resourceQueryFilterFactory)
    {
        _filterContext = filterContext;
        _resourceQueryFilterFactory = resourceQueryFilterFactory;
    }

    public async Task<List<IResource<int>>> RunQuery<T>(ZaldeTecDatabaseContext dbContext, SecurityRule securityRule, ILogger<SecurityRuleService> logger) where T : class, new()
    {
        // A null rule, or a ResourceFilter that is null or empty, returns an empty list without
        // querying. A rule with no filters therefore yields nothing rather than the whole table.
        if (securityRule is not null && securityRule.ResourceFilter is { Count: > 0 })
        {
            var queryable = dbContext.Set<T>()
                .ApplyFilter(_resourceQueryFilterFactory.CreateFilter<T>(securityRule.ResourceFilter, _filterContext))
                .AsNoTracking();

            var sw = new Stopwatch();
            sw.Start();
            // The stopwatch times only materialisation. The cast assumes T's entities implement
            // IResource<int>.
            var resources = await queryable.Cast<IResource<int>>().ToListAsync();
            sw.Stop();

            logger.LogInformation("Время выполнения запроса [{SecurityRuleQuery}] \\n - [{SwElapsedMilliseconds}] мс", queryable.ToQueryString(), sw.ElapsedMilliseconds);
            return resources;
        }

        return [];
    }

    public async Task<List<string>> RunQueryNames<T>(ZaldeTecDatabaseContext dbContext, List<SecurityFilter> filters, string propertyName) where T : class, new()
    {
        var dbset = dbContext.Set<T>();

        var predicate = ConstructorSelect<T>(propertyName);

        var databaseNames = await dbset
            .ApplyFilter(_resourceQueryFilterFactory.CreateFilter<T>(filters, _filterContext))
            .Select(predicate)
            .ToListAsync();

        return databaseNames;
    }

    /// <summary>
    /// For propertyName "Name", this builds x =&gt; x.Name. Expression.Property throws if T has no
    /// such property, and the lambda requires that property to be typed string.
    /// </summary>
    public Expression<Func<T, string>> ConstructorSelect<T>(string propertyName) where T : class, new()
    {
        var xParameter = Expression.Parameter(typeof(T), "x");
        var propertyExpression = Expression.Property(xParameter, propertyName);
        var lambdaExpression = Expression.Lambda<Func<T, string>>(
            propertyExpression,
            xParameter
        );
        return lambdaExpression;
    }

    public async Task<List<FieldValueWithIdRecord>> ConstructorWhereAndSelectAsync<T>(
        ZaldeTecDatabaseContext dbContext,
        Dictionary<string, string> usersDictionary,
        List<SecurityFilter> filters,
        ResourceService.Option option
    ) where T : class, new()
    {
        var dbset = dbContext.Set<T>();

        // Maps "Owner" to "OwnerId" and "Resource.Id" to "Name". Any other attribute is used
        // unchanged as a property name on T.
        var attribute = option.ResourceAttribute switch
        {
            "Owner" => "OwnerId",
            "Resource.Id" => "Name",
            _ => option.ResourceAttribute
        };
        
        var xParameter = Expression.Parameter(typeof(T), "x");

        // This changes the caller's filter objects in place: every OwnerId filter ends up with the
        // dictionary's keys as its values.
        foreach (var filter in filters)
        {
            if (filter.Attribute == "OwnerId")
            {
                filter.Values = usersDictionary.Keys.ToList();
            }
        }

        var prop = Expression.Property(xParameter, attribute);
        var id = Expression.Property(xParameter, "Id");

        var lambdaExpression = Expression.Lambda<
            Func<T, FieldValueWithIdRecord>
        >(
            Expression.New(
                typeof(FieldValueWithIdRecord).GetConstructor([typeof(string), typeof(int?)])!,
                prop,
                Expression.Convert(id, typeof(int?))
            ),
            xParameter
        );

        var queryable = dbset.ApplyFilter(_resourceQueryFilterFactory.CreateFilter<T>(filters, _filterContext));

        // Distinct removes duplicate (value, Id) pairs in the database query.
        var names = await queryable.Select(lambdaExpression)
            .Distinct()
            .ToListAsync();

        if (attribute.Equals("OwnerId"))
        {
            // For owners, Id is cleared and duplicates are removed again. For example, owner "u1"
            // on resources 3 and 5 gives two rows, which collapse to one ("u1", null).
            names = names.Select(x => x with { Id = null }).Distinct().ToList();
        }

        return names;
    }

    public virtual Task<List<string>> RunQueryNames(ZaldeTecDatabaseContext dbContext, List<SecurityFilter> filters, string propertyName)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Value equality on the record is what lets Distinct and the with-expression above compare and
    /// copy results.
    /// </summary>
    public sealed record FieldValueWithIdRecord(string FieldValue, int? Id);
}
