/*
 * Finds which security rules relate to a resource, either by rebuilding the access filter a
 * subject would get for chosen operations or by loading enabled assignment rules for a resource
 * type. The generic path loads the entity through a caller-supplied include builder, converts it,
 * and asks an access checker for one filter per operation; granted rules from each filter tree are
 * then collected. The per-resource path turns the incoming id string into an internal int key,
 * loads matching rules once, and dispatches on resource type to a generic helper that loads the
 * entity and hands both on.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DBContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Services.Access.Checkers.Factories.Interfaces;
using ZaldeTec.Services.Audit;
using ZaldeTec.Services.Common;
using ZaldeTec.Services.Common.Caching.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Settings.SessionUser;

namespace ZaldeTec.Services;

public sealed partial class AccessAuditor : IAccessAuditor {


    public async Task<IOperationResult<IEnumerable<RuleAssociatedDto>>>
        FindAssociatedRulesAsync<TDbResource, TCheckResource>(
            ParamsSearchingAssociatedRulesDto paramsSearching,
            Func<IQueryable<TDbResource>, IQueryable<TDbResource>> includeBuilder,
            CancellationToken cToken,
            Func<TDbResource, TCheckResource> resourceConverter)
        where TDbResource : class, IEntity<int>
        where TCheckResource : class, IEntity<int> {
        // The include builder lets callers eager-load the navigation data that the converter and
        // filter trees read from the entity.
        var query = includeBuilder(_dbContext.Set<TDbResource>());

        // ResourceId arrives as a string; int.Parse throws a FormatException for non-numeric text,
        // and SingleOrDefaultAsync throws if more than one row matches.
        var resource = await query
            .SingleOrDefaultAsync(x => x.Id.Equals(int.Parse(paramsSearching.ResourceId)), cToken);

        var checkResource = resourceConverter(resource!);
        // The scope user info is built for paramsSearching.SubjectId, so the filters reflect that
        // subject's access, not the caller's.
        var accessChecker = _accessCheckerFactory
            .CreateForUser<TCheckResource, int>(new CachedCustomScopeUserInfo(_dbContext,
                                                                              _cacheProvider,
                                                                              _currentScopeUserInfoSettings,
                                                                              paramsSearching.SubjectId,
                                                                              _traceLogger));

        var grantedRules = new List<RuleAssociatedDto>();
        // Each operation is evaluated separately and its rules are appended, so a rule granting
        // two operations appears once per operation in the result.
        foreach (var operation in paramsSearching.AllowOperations) {
            var filterNode = await accessChecker.GetFilterAsync(operation);
            var filterTree = filterNode.GetTree(checkResource);

            grantedRules.AddRange(ExtractGrantedRules(filterTree, operation));
        }

        return OperationResult.Success(grantedRules);
    }

    public async Task<IOperationResult<IEnumerable<RuleAssociatedShortDto>>>
        FindAssociatedRulesForResourceAsync(
        ParamsSearchingAssociatedRulesForResourceDto paramsSearching,
        CancellationToken cToken) {
        int resourceId;

        switch (paramsSearching.ResourceType) {
            case ResourceType.Application:
                // Applications are addressed by their external GUID, so the string must parse as a
                // Guid and is then mapped to the internal int Id.
                if (!Guid.TryParse(paramsSearching.ResourceId, out var externalId)) {
                    return OperationResult.Error<IEnumerable<RuleAssociatedShortDto>>(
                        new ArgumentException("Invalid resourceId format.", nameof(paramsSearching.ResourceId)));
                }

                var internalId = await _dbContext.Applications
                    .AsNoTracking()
                    .Where(x => x.ExternalId == externalId)
                    .Select(x => (int?)x.Id)
                    .FirstOrDefaultAsync(cToken);

                if (internalId == null) {
                    return OperationResult.NotFound<IEnumerable<RuleAssociatedShortDto>>(
                        new ResourceNotFoundException("Resource was not found"));
                }

                resourceId = internalId.Value;

                break;

            case ResourceType.Directory or ResourceType.Dashboard or ResourceType.DataSet or ResourceType.DataSource:
                // The other supported types use the numeric internal Id directly, e.g. "42"
                // becomes resourceId 42.
                if (!int.TryParse(paramsSearching.ResourceId, out resourceId)) {
                    return OperationResult.Error<IEnumerable<RuleAssociatedShortDto>>(
                        new ArgumentException("Invalid resourceId format.", nameof(paramsSearching.ResourceId)));
                }

                break;

            default:
                return OperationResult.Error<IEnumerable<RuleAssociatedShortDto>>(new NotSupportedException(
                    $"FindAssociatedRulesForResourceAsync not implemented for ResourceType: {paramsSearching.ResourceType}"));
        }

        // Rules are loaded once here: enabled, not deleted, of the requested resource type and of
        // the Assignment kind, with enums compared as ints.
        var rules = await _dbContext.SecurityRules
            .AsNoTracking()
            .Where(x => x.Enable == true
                        && x.IsDeleted == false
                        && (int)x.ResourceType == (int)paramsSearching.ResourceType
                        && (int)x.SecurityRuleType == (int)SecurityRuleType.Assignment)
            .ToListAsync(cToken);

        // Only the five types accepted by the switch above reach here, because every other value
        // already returned an error.
        var result = paramsSearching.ResourceType switch {
            ResourceType.Directory =>
                await FindAssociatedRulesForResourceByIdAsync<Directory, int>(paramsSearching.ResourceType,
                    resourceId,
                    rules,
                    cToken),
            ResourceType.Application =>
                await FindAssociatedRulesForResourceByIdAsync<Application, int>(paramsSearching.ResourceType,
                    resourceId,
                    rules,
                    cToken),
            ResourceType.Dashboard =>
                await FindAssociatedRulesForResourceByIdAsync<Dashboard, int>(paramsSearching.ResourceType,
                    resourceId,
                    rules,
                    cToken),
            ResourceType.DataSet =>
                await FindAssociatedRulesForResourceByIdAsync<DataSet, int>(paramsSearching.ResourceType,
                    resourceId,
                    rules,
                    cToken),
            ResourceType.DataSource =>
                await FindAssociatedRulesForResourceByIdAsync<DataSource, int>(paramsSearching.ResourceType,
                    resourceId,
                    rules,
                    cToken)
        };

        return result;
    }

    private async Task<IOperationResult<IEnumerable<RuleAssociatedShortDto>>>
        FindAssociatedRulesForResourceByIdAsync<TEntity, TId>(
            ResourceType resourceType,
            int resourceId,
            IEnumerable<SecurityRule> rules,
            CancellationToken cToken)
        where TEntity : class, IEntity<TId> {
        // FindAsync looks up by primary key, so the int resourceId must match the entity key type
        // even though TId is generic.
        var resource = await _dbContext.Set<TEntity>().FindAsync(resourceId);
        if (resource == null) {
            return OperationResult.NotFound<IEnumerable<RuleAssociatedShortDto>>(
                new ResourceNotFoundException("Resource was not found"));
        }

        // Only the resource type is copied into the new parameters object; the pre-filtered rules
        // and the loaded entity are passed alongside it.
        var associated = await FindAssociatedRulesForResourceAsync(
            new ParamsSearchingAssociatedRulesForResourceDto { ResourceType = resourceType },
            rules,
            resource);

        return associated;
    }
}
