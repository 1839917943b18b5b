/*
 * Lists the security rules associated with one resource. It loads the resource, keeps each
 * supplied rule whose resource filter matches it, and then appends the enabled default rules
 * allowed for the resource type. Supplied rules are tested in memory against the loaded entity by
 * wrapping it in a one-element queryable, so the same filter objects used for database queries
 * decide the match. Default rules are found by comparing the names of the allowed
 * DefaultSecurityRuleType values with the stored rule names. The result holds the matching
 * supplied rules first, highest Id first, followed by the default rules in the same order.
 */
#nullable enable
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Contexts;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Helpers.Interfaces;
using ZaldeTec.Services.Interfaces;
using static ZaldeTec.Infrastructure.Extensions.SecurityRuleExtensions;

namespace ZaldeTec.Services
{
    public sealed partial class AccessAuditor : IAccessAuditor
    {
        public async Task<IOperationResult<IEnumerable<RuleAssociatedShortDto>>>
            GetAssociatedWithResourceRulesByResourceTypeAsync<TEntity, TId>(int resourceId,
                IEnumerable<SecurityRule> rules,
                ResourceType resourceType,
                CancellationToken cToken = default)
            where TEntity : class, IEntity<TId>
        {
            // Includes are added before the lookup so that a rule filter that reads related data
            // has it loaded. SingleOrDefaultAsync throws if more than one row has the id.
            TEntity? resource = await _includeService.AddNecessaryIncludes(_dbContext.Set<TEntity>())
                .AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id.Equals(resourceId), cToken);
            // A missing resource ends the call with a NotFound result, and default rules are never
            // queried.
            if (resource == null)
                return OperationResult.NotFound<IEnumerable<RuleAssociatedShortDto>>(
                    new ResourceNotFoundException("Resource was not found"));

            List<RuleAssociatedShortDto> collectedRules = new();
            foreach (SecurityRule rule in rules.OrderByDescending(x => x.Id))
            {
                List<SecurityFilter>? ruleFilters = rule.ResourceFilter;
                // A rule with a null or empty filter list is kept for every resource, because the
                // filter check is skipped.
                if (ruleFilters != null && ruleFilters.Count > 0)
                {
                    IQueryFilter<TEntity> filter =
                        _resourceQueryFilterFactory.CreateFilter<TEntity>(rule.ResourceFilter, new FilterContext(string.Empty));
                    // The entity becomes a one-element queryable. If the filter leaves no element,
                    // the rule does not cover this resource and is skipped.
                    if (!resource.ToArraySingleElement()
                            .AsQueryable()
                            .ApplyFilter(filter)
                            .Any())
                    {
                        continue;
                    }
                }

                // A rule with a null name is reported with an empty string.
                collectedRules.Add(new RuleAssociatedShortDto(rule.Id, rule.Name ?? string.Empty));
            }

            // Default rules are fetched and appended whether or not any supplied rule matched.
            IEnumerable<RuleAssociatedShortDto> defaultRules =
                await GetAssociatedDefaultRulesByResourceTypeAsync(
                    resourceType,
                    resourceId,
                    cToken);
            return OperationResult.Success(collectedRules.Concat(defaultRules));
        }

        public async Task<IEnumerable<RuleAssociatedShortDto>> GetAssociatedDefaultRulesByResourceTypeAsync(
            ResourceType resourceType, int resourceId, CancellationToken cToken = default)
        {
            // Only enabled rules of the Default type are considered. The query stays deferred
            // until the name filter is added at the end.
            IQueryable<SecurityRule> rulesFromDatabase = _dbContext.SecurityRules.AsQueryable()
                .Where(r => r.SecurityRuleType == SecurityRuleType.Default && r.Enable);
            var allowedDefaultRulesForResourceType = new List<DefaultSecurityRuleType>();
            // Each resource type maps to the kinds of default rule it may carry. For example,
            // Dashboard allows Owner, OwnerPublishDuplicate, Directory and ExportData, so four
            // names are matched.
            switch (resourceType)
            {
                case ResourceType.DataSource:
                    allowedDefaultRulesForResourceType.AddRange(new[]
                    {
                        DefaultSecurityRuleType.Owner,
                        DefaultSecurityRuleType.OwnerPublishDuplicate
                    });
                    break;
                case ResourceType.Dashboard:
                    allowedDefaultRulesForResourceType.AddRange(new[]
                    {
                        DefaultSecurityRuleType.Owner,
                        DefaultSecurityRuleType.OwnerPublishDuplicate,
                        DefaultSecurityRuleType.Directory,
                        DefaultSecurityRuleType.ExportData
                    });
                    await AllowAdministratorRole();
                    break;
                case ResourceType.WorkPlace:
                    allowedDefaultRulesForResourceType.AddRange(new[]
                    {
                        DefaultSecurityRuleType.Owner,
                        DefaultSecurityRuleType.OwnerPublishDuplicate,
                        DefaultSecurityRuleType.ReadAllDashboardsInPublishedApp,
                        DefaultSecurityRuleType.Directory
                    });
                    break;
                case ResourceType.Directory:
                    allowedDefaultRulesForResourceType.AddRange(new[]
                    {
                        DefaultSecurityRuleType.Owner
                    });
                    break;
                case ResourceType.Dataset:
                    allowedDefaultRulesForResourceType.AddRange(new[]
                    {
                        DefaultSecurityRuleType.Owner,
                        DefaultSecurityRuleType.OwnerPublishDuplicate
                    });

                    // ReadAllDatasetsInPublishedApp is allowed only when the dataset appears in at
                    // least one ApplicationDataSets row.
                    if (await _dbContext.ApplicationDataSets.AnyAsync(a => a.DataSetId == resourceId, cToken))
                        allowedDefaultRulesForResourceType.Add(
                            DefaultSecurityRuleType.ReadAllDatasetsInPublishedApp);
                    break;
                // These types allow no default rules. The name list stays empty, so the final
                // query returns an empty list.
                case ResourceType.Connection:
                case ResourceType.Widget:
                case ResourceType.Schedule:
                case ResourceType.Notification:
                    break;
                case ResourceType.Application:
                    allowedDefaultRulesForResourceType.AddRange(new[]
                    {
                        DefaultSecurityRuleType.Owner,
                        DefaultSecurityRuleType.Directory,
                        DefaultSecurityRuleType.AllRightsToAppInPersonalDirectory
                    });
                    await AllowAdministratorRole();
                    break;
                case ResourceType.UserFormulaField:
                    allowedDefaultRulesForResourceType.AddRange(new[]
                    {
                        DefaultSecurityRuleType.Owner,
                        DefaultSecurityRuleType.DublicateThemes,
                        DefaultSecurityRuleType.ReadAllThemes,
                        DefaultSecurityRuleType.OwnerPublishDuplicate
                    });
                    break;
                case ResourceType.NotificationReceiver:
                    allowedDefaultRulesForResourceType.AddRange(new[]
                    {
                        DefaultSecurityRuleType.Owner
                    });
                    break;
                // Any ResourceType value not listed above throws instead of returning an empty
                // result.
                default: throw new ArgumentOutOfRangeException(nameof(resourceType), resourceType, null);
            }

            // Enum names become strings, for example Owner becomes "Owner", and are compared with
            // SecurityRule.Name. EF Core translates Contains on this local collection into an IN
            // filter in the query.
            var rulesNames = allowedDefaultRulesForResourceType.Select(r => r.ToString());
            return await rulesFromDatabase
                .Where(r => rulesNames.Contains(r.Name))
                .OrderByDescending(r => r.Id)
                .Select(r => new RuleAssociatedShortDto(r.Id, r.Name))
                .ToListAsync(cToken);
        }
    }
}
