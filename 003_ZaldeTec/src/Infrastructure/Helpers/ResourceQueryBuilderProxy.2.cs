/*
 * Binds the query builder to one entity type so callers can use its non-generic methods without a
 * type argument. Each of the three overrides forwards its arguments unchanged to the generic base
 * method with TResource.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Services;
using Models = ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// TResource must meet the same class and parameterless-constructor constraints as the generic
/// methods, since FilterBuilder receives a new instance.
/// </summary>
internal class ResourceQueryBuilderProxy<TResource> : ResourceQueryBuilder where TResource : class, new()
{
    public override Task<List<Core.Interfaces.Models.IResource<int>>> RunQuery(ZaldeTecDatabaseContext dbContext, Models.SecurityRule securityRule,
        ILogger<SecurityRuleService> logger)
    {
        return this.RunQuery<TResource>(dbContext, securityRule, logger);
    }

    public override  Task<List<Models.AccessRelationship>> AddByCustomRulesAsync(ZaldeTecDatabaseContext dbContext, IUsersService usersService,
        List<Models.SecurityRule> customRules, IEnumerable<int> ids, CancellationToken cToken = default)
    {
        return this.AddByCustomRulesAsync<TResource>(dbContext, usersService, customRules, ids, cToken);
    }

    public override Task<List<string>> RunQueryNames(ZaldeTecDatabaseContext dbContext, List<Models.SecurityFilter> filters, string propertyName)
    {
        return this.RunQueryNames<TResource>(dbContext, filters, propertyName);
    }
}
