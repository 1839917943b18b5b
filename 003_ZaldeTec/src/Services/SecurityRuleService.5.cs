/*
 * Derives extra access relationships from a set of read accesses by running each enabled default
 * security rule against them, and records on each access's own rule which default rules fired. The
 * method loads the enabled default rules, the stored read/create accesses for applications,
 * dashboards, themes, models and datasets, and the applications and datasets the rules need. It
 * then dispatches each access to the rule handlers by rule name. The generated relationships are
 * collected and returned. Rule changes are written to the database only when the caller asks for a
 * save.
 */
using ZaldeTec.Database.Models.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Services
{
    public partial class SecurityRuleService : ISecurityRuleService
    {
        /// <summary>
        /// Создание и обновление правил доступа
        /// </summary>
        public async Task<List<AccessRelationship>> ApplySecurityRuleAsync(
            IList<AccessRelationship>? accesses = null, SaveOption saveOption = SaveOption.NoSave,
            bool defaultRuleUpdated = false)
        {
            // Any exception in the steps below is logged and rethrown unchanged, so nothing is
            // saved when a step fails before the save.
            try
            {
                // Оставляем только доступы на чтение
                accesses = accesses?.Where(x => x.AllowOperation == AllowOperationType.Read).ToList()
                           ?? new List<AccessRelationship>();

                // An empty or null input returns an empty list, unless defaultRuleUpdated is set.
                // In that case processing goes on and the stored accesses are used instead. For
                // example, three input accesses with one Create among them leave two to process.
                if (accesses?.Count == 0 && defaultRuleUpdated == false)
                {
                    return new List<AccessRelationship>();
                }

                // Only enabled rules of the Default type are loaded. Each one is later matched
                // against every access by its Name.
                var userSecurityRules = await _dbContext.SecurityRules.Where(x =>
                    x.Enable == true && x.SecurityRuleType == SecurityRuleType.Default).ToListAsync();

                var newRelationships = new List<AccessRelationship>();

                // Получаем список всех доступных пользователям приложений и дашбордов
                var resourceTypeList = new ResourceType[]
                {
                    ResourceType.Application, ResourceType.Dashboard, ResourceType.Theme,
                    ResourceType.Model, ResourceType.DataSet
                };
                // Create accesses are kept here alongside Read ones, although the input itself was
                // narrowed to Read.
                var existAccessesQuery =
                    _dbContext.AccessRelationships.Where(x => resourceTypeList.Contains(x.Resource) &&
                                                              (x.AllowOperation == AllowOperationType.Read ||
                                                               x.AllowOperation == AllowOperationType.Create));

                // Stored accesses are read without tracking and the filtered input is appended.
                // The operation dictionary and the rule lookup therefore see both existing and new
                // accesses.
                var existAccesses = (await existAccessesQuery.AsNoTracking().ToArrayAsync()).Concat(accesses).ToList();

                var accessToOperationDictionary = await CreateAccessToOperationDictionaryAsync(existAccesses);

                // Only accesses that qualify for the dataset rule and carry a ResourceId are taken
                // here. int.Parse throws on a non-numeric id, and that exception reaches the catch
                // block.
                var appAndDirectoryIdArray = accesses.Where(e =>
                    IsResourceForReadAllDatasetsInPublishedAppsRule(e) && e.ResourceId != null).Select(
                    s => int.Parse(s.ResourceId)).ToArray();
                // Each collected id is matched against both the application Id and its
                // DirectoryId. An id can therefore pull in one application or every application in
                // a directory.
                var applications = await _dbContext.Applications
                    .AsNoTracking()
                    .Where(e => appAndDirectoryIdArray.Contains(e.Id) ||
                                appAndDirectoryIdArray.Contains(e.DirectoryId))
                    .ToArrayAsync();

                // Loads the dataset links of the applications found above. These are passed to the
                // ReadAllDatasetsInPublishedApp handler together with the published-app dataset
                // ids.
                var applicationDataSetsList = await _dbContext.ApplicationDataSets.AsNoTracking()
                        .Where(e => applications.Select(s => s.Id).Contains(e.ApplicationId))
                        .ToArrayAsync();

                var datasetIdsFromPublishedApps = await GetDatasetIdsFromPublishedAppsAsync();
                // Словарь всех id правил и самих правил с прогрузкой всех полей
                var rulesDict = await _dbContext.SecurityRules.Where(x =>
                    existAccesses.Select(s => s.SecurityRuleId).Contains(x.Id)).ToDictionaryAsync(x => x.Id);

                // Поиск всех правил и их сохранение
                var relationshipForRuleSearch =
                    accesses.Count == 0 && defaultRuleUpdated ? existAccesses : accesses;
                foreach (var existAccess in relationshipForRuleSearch)
                {
                    // Accesses without a rule id, or whose rule was not loaded into rulesDict, are
                    // skipped. Their TriggeredRuleIds stay unchanged.
                    if (existAccess.SecurityRuleId is null ||
                        !rulesDict.TryGetValue((int)existAccess.SecurityRuleId, out var existRule))
                    {
                        continue;
                    }

                    // Collects, for this one access, the ids of default rules that produced at
                    // least one relationship.
                    var accessRuleTriggeredIds = new HashSet<int>();

                    // Local helper that appends the produced entries to the shared result. It
                    // marks the rule as triggered only when the list is non-empty.
                    void AddRelationshipEntries(IList<AccessRelationship> relationshipEntries,
                        SecurityRule securityRule)
                    {
                        if (relationshipEntries.Any())
                        {
                            newRelationships.AddRange(relationshipEntries);
                            accessRuleTriggeredIds.Add(securityRule.Id);
                        }
                    }

                    // Every enabled default rule is tried against the current access. Names not
                    // listed in the switch are ignored.
                    foreach (var userSecurityRule in userSecurityRules)
                    {
                        switch (userSecurityRule.Name)
                        {
                            case "ExportData":
                                // ExportData applies only to application accesses.
                                if (existAccess.Resource != ResourceType.Application)
                                {
                                    break;
                                }

                                AddRelationshipEntries(await AddAccessesByRuleExportData(userSecurityRule,
                                    existAccess), userSecurityRule);
                                break;
                            case "Directory":
                                // The Directory rule applies only to directory accesses. It
                                // receives the operation dictionary so it can consult existing
                                // operations.
                                if (existAccess.Resource != ResourceType.Directory)
                                {
                                    break;
                                }

                                var newRelationEntries = await AddAccessesByRuleDirectory(userSecurityRule,
                                    existAccess, accessToOperationDictionary);

                                AddRelationshipEntries(newRelationEntries, userSecurityRule);

                                var defaultExportDataRule = userSecurityRules.FirstOrDefault(x =>
                                    x.Enable && x.Name == "ExportData");

                                // When the directory rule yielded application entries, the
                                // ExportData rule id is also recorded as triggered. It is recorded
                                // once, and no export entries are added at this point.
                                if (defaultExportDataRule != null)
                                {
                                    if (newRelationEntries
                                            .Exists(p => p.Resource == ResourceType.Application) &&
                                        accessRuleTriggeredIds.All(s => s != defaultExportDataRule.Id))
                                    {
                                        accessRuleTriggeredIds.Add(defaultExportDataRule.Id);
                                    }
                                }

                                break;
                            case "CreateDashboardsInPublishedApp":
                                // CreateDashboardsInPublishedApp applies only to application
                                // accesses. Its handler is synchronous.
                                if (existAccess.Resource != ResourceType.Application)
                                {
                                    break;
                                }

                                AddRelationshipEntries(
                                    AddAccessesByRuleCreateDashboardsInPubAppV2(userSecurityRule, existAccess,
                                        accessToOperationDictionary),
                                    userSecurityRule);
                                break;
                            case "ReadAllDashboardsInPublishedApp":
                                // ReadAllDashboardsInPublishedApp applies only to application
                                // accesses.
                                if (existAccess.Resource != ResourceType.Application)
                                {
                                    break;
                                }

                                AddRelationshipEntries(
                                    await AddAccessesByRuleReadAllDashboardsInPublishedApp(userSecurityRule,
                                        existAccess, accessToOperationDictionary), userSecurityRule);
                                break;
                            case "ReadAllDatasetsInPublishedApp":
                                {
                                    // Uses the same eligibility check that chose the ids loaded
                                    // for the applications query above.
                                    if (!IsResourceForReadAllDatasetsInPublishedAppsRule(existAccess))
                                    {
                                        break;
                                    }

                                    // Receives the preloaded applications, dataset links and
                                    // published-app dataset ids, so this handler needs no further
                                    // queries here.
                                    var newAccessesForReadAllDatasetsInPublishedAppsRule =
                                        AddAccessesByRuleReadAllDatasetsInPublishedApp(userSecurityRule,
                                            existAccess,
                                            accessToOperationDictionary,
                                            applicationDataSetsList,
                                            applications,
                                            datasetIdsFromPublishedApps
                                        );
                                    AddRelationshipEntries(newAccessesForReadAllDatasetsInPublishedAppsRule,
                                        userSecurityRule);
                                    break;
                                }
                            case "DublicateThemes":
                                {
                                    // DublicateThemes runs for every access without a resource
                                    // check. It adds its entries and marks the rule inline instead
                                    // of using the helper.
                                    var newAccessesForDublicateThemesRule = AddAccessesByRuleDublicateTheme(
                                        userSecurityRule,
                                        existAccess,
                                        accessToOperationDictionary);
                                    if (newAccessesForDublicateThemesRule.Any())
                                    {
                                        newRelationships.AddRange(newAccessesForDublicateThemesRule);
                                        accessRuleTriggeredIds.Add(userSecurityRule.Id);
                                    }

                                    break;
                                }
                        }
                    }

                    // A rule with no previous set takes this access's set. Otherwise the ids are
                    // merged, so several accesses sharing one rule accumulate their triggered ids.
                    if (existRule.TriggeredRuleIds == null)
                    {
                        existRule.TriggeredRuleIds = accessRuleTriggeredIds;
                    }
                    else
                    {
                        existRule.TriggeredRuleIds
                            .UnionWith(accessRuleTriggeredIds);
                    }

                    // Marks the rule for update in the context on every pass, even when no default
                    // rule fired.
                    _dbContext.Update(existRule);
                }

                // With NoSave, the default, the rule updates remain pending in the context for the
                // caller to save.
                if (saveOption == SaveOption.Save)
                {
                    await _dbContext.SaveChangesAsync();
                }

                // The returned list may contain entries from several rules and accesses. It is
                // returned as built, with no deduplication.
                return newRelationships;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка сохранения доступов");
                throw;
            }
        }
    }
}
