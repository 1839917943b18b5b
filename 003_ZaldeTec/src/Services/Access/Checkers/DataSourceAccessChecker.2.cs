/*
 * Decides whether a user may create, read, update or delete data sources, both for a single source
 * and as a filter over a query. Each path first resolves the user id and lets admins through.
 * Anyone else needs a license for the operation and is then narrowed by access relationships. For
 * Read and Update on one source, and for Create on a query, relationships are further narrowed by
 * the DataSourceType filters of their linked security rules. Sources in the System category are
 * always refused for Update and Delete, admins included.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Access.Checkers;

public sealed class DataSourceAccessChecker(ZaldeTecDatabaseContext dbContext, IUsersService usersService)
    : AccessCheckerBase<DataSource, int>(ResourceType.DataSource,
        [
            AllowOperationType.Create,
            AllowOperationType.Read,
            AllowOperationType.Update,
            AllowOperationType.Delete
        ], dbContext, usersService)
{
    /// <summary>
    /// Admins skip the license and relationship checks; anyone else needs both, license first, so
    /// the relationship lookup runs only for licensed users.
    /// </summary>
    public override async Task<bool> CheckAsync(DataSource resource, AllowOperationType accessOperation,
        string? userId = null, CancellationToken cToken = default)
    {
        userId = await PrepareUserIdAsync(userId);

        var result = await IsAdminUserAsync(userId);
        if (!result)
        {
            result = await HasAccessByLicenseAsync(userId, accessOperation, cToken);
            if (result)
            {
                result = await HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, resource, cToken);
            }
        }

        // System data sources can not be update or delete
        if (result && (accessOperation == AllowOperationType.Update || accessOperation == AllowOperationType.Delete))
        {
            // Applied after the admin decision, so for example an admin updating a System-category
            // source still gets false.
            result = resource.Category != DataSourceCategory.System;
        }

        return result;
    }

    /// <summary>
    /// Reads the relationships for this checker's own ResourceType. For Read or Update on a given
    /// source, it then walks them in order and returns true at the first one whose security rule is
    /// not found, has no resource filter, has no DataSourceType entries, or has a compiled filter
    /// that accepts the resource.
    /// </summary>
    protected override async Task<bool> HasAccessByRelationshipAsync(string userId, ResourceType resourceType,
        AllowOperationType accessOperation, DataSource? resource, CancellationToken cToken)
    {
        var accessRelationships = await GetFilteredAccessesAsync(accessOperation, userId, ResourceType, cToken);
        var hasResourceAccess = HasAccessByRelationship(accessRelationships, resource?.Id.ToString());

        // Если проверка доступа по типу DataSource, то проверяем типы конкретных источников данных
        if (hasResourceAccess &&
            resource != null && accessOperation is AllowOperationType.Read or AllowOperationType.Update)
        {
            var rules = await GetSecurityRulesByAccessRelationshipsAsync(accessRelationships);

            foreach (var relationship in accessRelationships)
            {
                // A relationship without a security rule id stops the check with
                // NotSupportedException rather than being skipped.
                if (relationship.SecurityRuleId == null)
                {
                    throw new NotSupportedException("SecurityRuleId is null");
                }

                var securityRuleId = relationship.SecurityRuleId.GetValueOrDefault();

                var securityRule = rules.Find(e => e.Id == securityRuleId);
                if (securityRule?.ResourceFilter == null)
                {
                    return true;
                }

                var dataSourceTypeFilters = securityRule.ResourceFilter
                    .Where(e => e.Attribute == "DataSourceType")
                    .ToList();

                // Если передан пустой фильтр, то возвращаем
                if (dataSourceTypeFilters.Count == 0)
                {
                    return true;
                }

                var filterBuilder = new FilterBuilder();
                // The blank DataSource goes to FilterBuilder together with the DataSourceType
                // filters; the resulting expression is compiled and run in memory against the
                // single resource.
                var filter = filterBuilder.GetExpression(dataSourceTypeFilters, new DataSource());

                var hasAccess = filter.Compile().Invoke(resource);
                if (hasAccess)
                {
                    return true;
                }
            }
        }

        // Reached when the type checks were not run or no relationship returned early.
        return hasResourceAccess;
    }

    /// <summary>
    /// Builds the query of sources the user may act on. It starts from an empty queryable, so a
    /// user with neither admin rights nor a license gets no rows.
    /// </summary>
    public override async Task<IQueryable<DataSource>> AddAccessFilterAsync(IQueryable<DataSource> resourcesQuery,
        AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default)
    {
        var result = Enumerable.Empty<DataSource>().AsQueryable();

        userId = await PrepareUserIdAsync(userId);
        if (await IsAdminUserAsync(userId))
        {
            result = resourcesQuery;
        }
        else
        {
            if (await HasAccessByLicenseAsync(userId, accessOperation, cToken))
            {
                result = resourcesQuery;

                AccessRelationship[] userResourceOperationAccesses =
                    await GetFilteredAccessesAsync(accessOperation, userId, ResourceType, cToken);

                // The query is narrowed to the listed ids only when the relationships do not grant
                // access without a resource id; the ids are compared as strings against each Id.
                if (!HasAccessByRelationship(userResourceOperationAccesses, null))
                {
                    var allowedResourcesIds = GetAllowedResourceIdsAsync(userResourceOperationAccesses);

                    result = resourcesQuery.Where(x => allowedResourcesIds.Contains(x.Id.ToString()));
                }

                // Если проверка доступа по типу DataSource, то проверяем типы конкретных источников данных
                if (accessOperation == AllowOperationType.Create)
                {
                    // For Create, the result is rebuilt from the original query through the
                    // security rules' type filters, replacing the id-narrowed query built above.
                    result = await GetDataSourcesByTypesAsync(resourcesQuery, userResourceOperationAccesses);
                }
            }
        }

        // Runs for every caller, admin or not, after all other filters.
        if (accessOperation is AllowOperationType.Update or AllowOperationType.Delete)
        {
            result = result.Where(x => x.Category != DataSourceCategory.System);
        }

        return result;
    }

    /// <summary>
    /// Collects one expression per relationship whose security rule exists and ORs them together. A
    /// rule with no resource filter or no DataSourceType entries returns the unfiltered query at
    /// once, and relationships whose rule is not found add nothing.
    /// </summary>
    private async Task<IQueryable<DataSource>> GetDataSourcesByTypesAsync(IQueryable<DataSource> resourcesQuery,
        AccessRelationship[] userResourceOperationAccesses)
    {
        var rules = await GetSecurityRulesByAccessRelationshipsAsync(userResourceOperationAccesses);
        var expressions = new List<Expression<Func<DataSource, bool>>>();
        foreach (var relationship in userResourceOperationAccesses)
        {
            if (relationship.SecurityRuleId == null)
            {
                throw new NotSupportedException("SecurityRuleId is null");
            }

            var securityRuleId = relationship.SecurityRuleId.GetValueOrDefault();

            var securityRule = rules.Find(e => e.Id == securityRuleId);
            if (securityRule is not null)
            {
                if (securityRule.ResourceFilter == null)
                {
                    return resourcesQuery;
                }

                var dataSourceTypeFilters = securityRule.ResourceFilter
                    .Where(e => e.Attribute == "DataSourceType")
                    .ToList();

                // Если передан пустой фильтр, то возвращаем
                if (dataSourceTypeFilters.Count == 0)
                {
                    return resourcesQuery;
                }

                var filterBuilder = new FilterBuilder();
                var filter = filterBuilder.GetExpression(dataSourceTypeFilters, new DataSource());
                expressions.Add(filter);
            }
        }

        var combinedFilter = FilterBuilder.CombineExpressionsOr(expressions.ToArray());

        return resourcesQuery.Where(combinedFilter);
    }

    /// <summary>
    /// Loads all security rules referenced by the relationships in a single database query.
    /// </summary>
    private async Task<List<SecurityRule>> GetSecurityRulesByAccessRelationshipsAsync(
        AccessRelationship[] userResourceOperationAccesses)
    {
        int?[] ruleIds = userResourceOperationAccesses
            .Select(s => s.SecurityRuleId)
            .ToArray();

        return
            await DbContext.SecurityRules.Where(e => ruleIds.Contains(e.Id)).ToListAsync(cancellationToken: default);
    }
}
