/*
 * Derives extra access grants from enabled default security rules whenever Read accesses tied to a
 * rule are saved. Existing grants, applications with dashboards, directories with applications,
 * dataset links and directory read grants are loaded once up front. Each incoming access is then
 * run against every rule by name through rule-specific helpers. The ids of rules that produced
 * grants are merged into the triggering rule's TriggeredRuleIds, those rules are marked for
 * update, and the new relationships are returned.
 */
using ZaldeTec.Database.Models.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NLog;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
    public partial class SecurityRuleService : ISecurityRuleService
    {
        public async Task<List<AccessRelationship>> AccessesSaveAsync(IList<AccessRelationship> accesses, SaveOption saveOption)
        {
            try
            {
                // Only Read accesses that carry a SecurityRuleId can trigger rules. For example,
                // three accesses where one is Create and one has no rule id leave a single access
                // here.
                accesses = accesses.Where(x => x.AllowOperation == AllowOperationType.Read && x.SecurityRuleId.HasValue).ToList();

                // An empty input returns before any database query, so nothing is updated or
                // saved.
                if (accesses.Count == 0)
                    return new List<AccessRelationship>();

                // Only enabled rules of the Default type are evaluated, and each of them is tried
                // against every incoming access.
                var rules = await _dbContext.SecurityRules
                    .Where(x => x.Enable == true && x.SecurityRuleType == SecurityRuleType.Default)
                    .ToListAsync();

                // Snapshot of stored Read and Create grants on five resource types. It is read
                // untracked, so it is not part of the later update.
                var readAccesses = await _dbContext.AccessRelationships
                    .Where(x => 
                        (
                            x.Resource == ResourceType.Application || 
                            x.Resource == ResourceType.Dashboard || 
                            x.Resource == ResourceType.Theme || 
                            x.Resource == ResourceType.Model || 
                            x.Resource == ResourceType.DataSet
                        ) 
                        && (x.AllowOperation == AllowOperationType.Read || x.AllowOperation == AllowOperationType.Create))
                    .AsNoTracking()
                    .ToArrayAsync();

                var all = readAccesses.Concat(accesses).ToList();

                // The lookup is built from stored grants together with the incoming accesses, so
                // the rule helpers see both.
                var accessToOperationDictionary = await CreateAccessToOperationDictionaryAsync(all.Concat(accesses).ToList());
                // Rules referenced by the incoming accesses, keyed by id. Every SecurityRuleId
                // must match an existing rule, or the indexer below throws and the error is logged
                // and rethrown.
                var accessRules = await _dbContext.SecurityRules.Where(x => accesses.Select(x => x.SecurityRuleId).Contains(x.Id)).ToDictionaryAsync(x => x.Id);

                var accessesWithRules = accesses.Where(x => x.SecurityRuleId != null)
                    .Select(x => new { access = x, securityRule = accessRules[(int)x.SecurityRuleId!] })
                    .ToArray();

                var readAppAccesses = await _dbContext.AccessRelationships
                    .Where(x => x.Resource == ResourceType.Application && x.AllowOperation == AllowOperationType.Read && x.ResourceId != null)
                    .Select(y => new AccessRecord(y.ResourceId, y.UserId))
                    .AsNoTracking()
                    .ToListAsync();

                var allApps = await _dbContext
                    .Applications
                    .Include(app => app.Dashboards)
                    .AsNoTracking()
                    .ToListAsync();

                // Keyed by application id as a string; each value is the list of that
                // application's dashboard ids as strings.
                var directoryIdToAppIdMap = allApps.ToDictionary(app => app.Id.ToString(), app => app.Dashboards.Select(d => d.Id.ToString()).ToList());

                var allDirectories = await _dbContext
                    .Directories
                    .Include(dir => dir.Applications)
                    .AsNoTracking()
                    .ToListAsync();

                // Keyed by directory id as a string; each value is the list of that directory's
                // application ids as strings.
                var appIdToDirectoryIdMap = allDirectories.ToDictionary(dir => dir.Id.ToString(), dir => dir.Applications.Select(app => app.Id.ToString()).ToList());

                // ResourceId is parsed as an int, so a non-numeric id throws here. The ids are
                // matched below against both application ids and directory ids.
                var appAndDirectoryIdArray = accesses
                    .Where(e => IsResourceForReadAllDatasetsInPublishedAppsRule(e) && e.ResourceId != null)
                    .Select(s => int.Parse(s.ResourceId!))
                    .ToArray();

                // Loads the applications named directly by the id list, plus every application
                // whose DirectoryId is in the list.
                var apps = await _dbContext
                    .Applications
                    .Where(e => appAndDirectoryIdArray.Contains(e.Id) || appAndDirectoryIdArray.Contains(e.DirectoryId))
                    .AsNoTracking()
                    .ToArrayAsync();

                var appIdArray = apps
                    .Select(s => s.Id)
                    .ToArray();

                // Dataset links are limited to the applications loaded above. These rows are read
                // with tracking, unlike the other lookups.
                var appDataSets = await _dbContext.ApplicationDataSets.Where(e => appIdArray.Contains(e.ApplicationId)).ToArrayAsync();

                var datasetIdsFromPublishedApps = await GetDatasetIdsFromPublishedAppsAsync();

                var directoryReadAccesses = await _dbContext.AccessRelationships
                    .Where(x => x.Resource == ResourceType.Directory && x.AllowOperation == AllowOperationType.Read && x.ResourceId != null)
                    .AsNoTracking()
                    .ToArrayAsync();

                var newRelationships = new List<AccessRelationship>();
                var accessRuleArr = new List<SecurityRule>();

                // Each access gets a fresh set of triggered rule ids. Rules whose name matches no
                // case add nothing, and a continue inside a case moves on to the next rule.
                foreach (var accessRuleData in accessesWithRules)
                {
                    var accessRuleTriggeredIds = new HashSet<int>();

                    foreach (var rule in rules)
                    {
                        switch (rule.Name)
                        {
                            case "ExportData":
                                if (accessRuleData.access.Resource != ResourceType.Application)
                                    continue;

                                var addedExportV2Rules = AddAccessesByRuleExportDataV2(rule, accessRuleData.access, readAppAccesses, accessToOperationDictionary, directoryIdToAppIdMap);
                                addedRuleProceed(addedExportV2Rules, rule);
                                break;
                            case "Directory":
                                if (!IsResourceForDirectoryRule(accessRuleData.access.Resource))
                                    continue;

                                // Bundles the lookups the directory helper needs, including the
                                // full rule list.
                                var addedDirectoryRuleV2 = new AccessCreationByRuleData(accessToOperationDictionary, appIdToDirectoryIdMap, directoryIdToAppIdMap, rules, directoryReadAccesses);
                                var directoryAccessesV2 = AddAccessesByRuleDirectoryV2(rule, accessRuleData.access, addedDirectoryRuleV2);
                                addedRuleProceed(directoryAccessesV2, rule);
                                break;
                            case "CreateDashboardsInPublishedApp":
                                if (accessRuleData.access.Resource != ResourceType.Application)
                                    continue;

                                var addedCreateDashboardsV2 = AddAccessesByRuleCreateDashboardsInPubAppV2(rule, accessRuleData.access, accessToOperationDictionary);
                                addedRuleProceed(addedCreateDashboardsV2, rule);
                                break;
                            case "ReadAllDashboardsInPublishedApp":
                                if (accessRuleData.access.Resource != ResourceType.Application)
                                    continue;

                                var addedReadAllDashboardsV2 = AddAccessesByRuleReadAllDashboardsInPublishedAppV2(rule, accessRuleData.access, readAppAccesses, accessToOperationDictionary, directoryIdToAppIdMap);
                                addedRuleProceed(addedReadAllDashboardsV2, rule);
                                break;
                            case "ReadAllDatasetsInPublishedApp":
                                if (!IsResourceForReadAllDatasetsInPublishedAppsRule(accessRuleData.access))
                                    continue;

                                var addedDatasetRule = AddAccessesByRuleReadAllDatasetsInPublishedApp(rule, accessRuleData.access, accessToOperationDictionary, appDataSets, apps, datasetIdsFromPublishedApps);
                                addedRuleProceed(addedDatasetRule, rule);
                                break;
                            // Unlike the other cases, this rule has no resource-type check and is
                            // applied to every access.
                            case "DublicateThemes":
                                var addedDublicates = AddAccessesByRuleDublicateTheme(rule, accessRuleData.access, accessToOperationDictionary);
                                if (addedDublicates.Any())
                                {
                                    newRelationships.AddRange(addedDublicates);
                                    accessRuleTriggeredIds.Add(rule.Id);
                                }

                                break;
                        };

                        // Local function that captures this iteration's result list and
                        // triggered-id set. A rule id is recorded only when its helper returned at
                        // least one grant.
                        void addedRuleProceed(IList<AccessRelationship> addedAccesses, SecurityRule rule)
                        {
                            if(addedAccesses.Any())
                            {
                                newRelationships.AddRange(addedAccesses);
                                accessRuleTriggeredIds.Add(rule.Id);
                            }
                        }
                    }

                    var accessedRule = accessRuleData.securityRule;

                    // A rule with no TriggeredRuleIds takes this iteration's set as is. Otherwise
                    // the sets are merged, so existing {3} plus newly triggered {5} gives {3, 5}.
                    if (accessedRule.TriggeredRuleIds == null)
                    {
                        accessedRule.TriggeredRuleIds = accessRuleTriggeredIds;
                    }
                    else
                    {
                        accessedRule.TriggeredRuleIds.UnionWith(accessRuleTriggeredIds);
                    }

                    // When several accesses point to the same rule, they share one entity from the
                    // dictionary, so their triggered ids accumulate on it.
                    accessRuleArr.Add(accessedRule);
                }

                // Marks the rules as modified. If saveOption is not Save, these changes stay
                // pending in the context and are not written here.
                _dbContext.UpdateRange(accessRuleArr);

                if (saveOption == SaveOption.Save)
                {
                    _ = await _dbContext.SaveChangesAsync();
                }

                // The derived relationships are only returned; this method does not add them to
                // the context.
                return newRelationships;
            }
            catch (Exception ex)
            {
                // Logs the exception and rethrows it unchanged, so the caller still sees the
                // original failure.
                _logger.LogError(ex, "Ошибка сохранения доступов");
                throw;
            }
        }
    }
}
