/*
 * Builds extra AccessRelationship entries that a security rule implies when a read access is
 * granted on a directory, application, dashboard or theme. The V2 methods work only on data
 * preloaded by the caller (AccessCreationByRuleData, dashboard and access dictionaries), while
 * AddAccessesByRuleDirectory and AddAccessesByRuleReadAllDashboardsInPublishedApp query _dbContext
 * themselves. Every method collects the relationships returned by AddRelationshipsWithCheckDB or
 * AddRelationshipsWithCheckDBV2 into a list and returns it. An access whose ResourceId is null is
 * treated as a chain access over a whole resource type, and its grants also carry a null resource
 * id.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services
{
    public partial class SecurityRuleService : ISecurityRuleService
    {
        /// <summary>
        /// Добавляет доступ по правилу от директории
        /// </summary>
        /// <param name="rule">Правило безопасности</param>
        /// <param name="access">Доступ к директории</param>
        /// <param name="accessCreationByRuleData">Данные для создания прав доступа по правилу</param>
        /// <returns></returns>
        public List<AccessRelationship> AddAccessesByRuleDirectoryV2(SecurityRule rule, AccessRelationship access,
            AccessCreationByRuleData accessCreationByRuleData)
        {
            var accesses = new List<AccessRelationship>();
            // Only read accesses trigger the directory rule; any other operation ends here with an
            // empty list.
            if (access.AllowOperation != AllowOperationType.Read)
                return accesses;

            // Если это chain доступ к каталогу
            if (access.Resource == ResourceType.Directory && access.ResourceId == null)
            {
                // Chain directory access: the rule's operations are granted with a null resource
                // id for the Application, Model and Dashboard types, without consulting the apps
                // or dashboards dictionaries.
                accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, null, access.UserId, rule.AllowOperations,
                    ResourceType.Application, access.SecurityRuleId,
                    accessCreationByRuleData.AccessDict));
                accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, null, access.UserId, rule.AllowOperations,
                    ResourceType.Model, access.SecurityRuleId,
                    accessCreationByRuleData.AccessDict));
                accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, null, access.UserId, rule.AllowOperations,
                    ResourceType.Dashboard, access.SecurityRuleId,
                    accessCreationByRuleData.AccessDict));
                return accesses;
            }

            // Past the chain case, only a specific Directory, Application or Dashboard id is
            // handled; themes, datasets and id-less non-directory accesses give an empty list.
            if (!IsResourceForDirectoryRule(access.Resource) || access.ResourceId == null)
                return accesses;

            string directoryId = null;
            List<string> appList;
            List<string> dashList;
            // Each branch resolves the owning directory plus the application and dashboard ids
            // that get access; the later user lookup depends on directoryId being set here.
            switch (access.Resource)
            {
                case ResourceType.Directory:
                {
                    directoryId = access.ResourceId;
                    dashList = new List<string>();
                    // AppsDict maps a directory id to its application ids and DashsDict maps an
                    // application id to its dashboard ids. Dashboards are gathered only when the
                    // directory is known and HasEnabledDefaultAppRule is set.
                    if (accessCreationByRuleData.AppsDict.TryGetValue(directoryId, out appList) &&
                        accessCreationByRuleData.HasEnabledDefaultAppRule)
                    {
                        dashList = accessCreationByRuleData.DashsDict.Where(x => appList.Contains(x.Key))
                            .SelectMany(x => x.Value).ToList();
                    }
                    else
                    {
                        // Reached when the directory is missing or HasEnabledDefaultAppRule is
                        // false; in both cases the application list is emptied, so the closing
                        // loop adds nothing.
                        appList = [];
                    }

                    break;
                }
                case ResourceType.Application:
                {
                    string appId = access.ResourceId;
                    appList = [appId];
                    dashList = new List<string>();

                    // When TryGet cannot resolve the application's directory, no grant is made,
                    // because the users come from accesses on that directory.
                    if (!TryGet(accessCreationByRuleData.AppsDict, appId, out directoryId)) return accesses;

                    if (accessCreationByRuleData.DashsDict.TryGetValue(appId, out var value) &&
                        accessCreationByRuleData.HasEnabledDefaultAppRule)
                    {
                        // The application's dashboards are included only under the default app
                        // rule; otherwise dashList stays empty.
                        dashList = value;
                    }
                    break;
                }
                case ResourceType.Dashboard:
                {
                    var resId = access.ResourceId;
                    // The result of this lookup is not checked; appId then drives the directory
                    // lookup below, which ends the method if it fails.
                    TryGet(accessCreationByRuleData.DashsDict, resId, out string appId);
                    appList = [appId];
                    dashList = new List<string>() { resId };

                    if (!TryGet(accessCreationByRuleData.AppsDict, appId, out directoryId)) return accesses;
                    break;
                }
                default:
                    throw new NotSupportedException($"Не поддерживаемый вид ресурса: {access.Resource}");
            }

            // Users who hold an access on the resolved directory, each paired with the rule that
            // produced it so the grant can later be traced for removal. Distinct drops repeated
            // pairs using the type's equality.
            SecurityRuleUser[] resUsers = accessCreationByRuleData.DirectoryAccesses
                .Where(e => e.ResourceId == directoryId)
                .Select(s => new SecurityRuleUser(s.UserId, s.SecurityRuleId)) // добавление ссылки на правило для удаления
                .Distinct()
                .ToArray();

            foreach (var appId in appList)
            {
                // The same dashboard list is parsed for every application, so in the directory
                // case each app receives all dashboards of the directory. For example, dashList
                // ["12","40"] becomes [12, 40]. A non-numeric id makes int.Parse throw
                // FormatException.
                int[] dashIds = dashList
                    .Select(s => int.Parse(s))
                    .ToArray();
                accesses.AddRange(AddAccessesByDirectoryRuleLocal(appId, rule, resUsers, accessCreationByRuleData.AccessDict,
                    dashIds));
            }

            return accesses;
        }

        /// <summary>
        /// Добавляет доступ по правилу от директории
        /// </summary>
        /// <param name="rule">Правило безопасности</param>
        /// <param name="access">Доступ к директории</param>
        /// <param name="existAccessDict">Словарь с записями уже имевшихся прав доступов для ресурса</param>
        /// <returns></returns>
        public async Task<List<AccessRelationship>> AddAccessesByRuleDirectory(SecurityRule rule, AccessRelationship access,
            Dictionary<string, List<AllowOperationType>> existAccessDict)
        {
            var accesses = new List<AccessRelationship>();
            // Two database checks for enabled rules with these exact names run on every call, even
            // when the access matches neither branch below.
            var isDefaultAppRule =
                await _dbContext.SecurityRules.AnyAsync(x => x.Enable && x.Name == "ReadAllDashboardsInPublishedApp");
            var isDefaultExportDataRule =
                await _dbContext.SecurityRules.AnyAsync(x => x.Enable && x.Name == "ExportData");

            // Chain case: the same three types get rule grants with a null resource id. ExportData
            // on applications is added through the database-checking overload only when the
            // ExportData rule is enabled.
            if (access.Resource == ResourceType.Directory && access.AllowOperation == AllowOperationType.Read &&
                access.ResourceId == null)
            {
                accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, null, access.UserId, rule.AllowOperations,
                    ResourceType.Application, access.SecurityRuleId, existAccessDict));
                if (isDefaultExportDataRule)
                    accesses.AddRange(await AddRelationshipsWithCheckDB(rule, null, access.UserId,
                        new List<AllowOperationType>() { AllowOperationType.ExportData }, ResourceType.Application,
                        access.SecurityRuleId));
                accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, null, access.UserId, rule.AllowOperations, ResourceType.Model,
                    access.SecurityRuleId, existAccessDict));
                accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, null, access.UserId, rule.AllowOperations,
                    ResourceType.Dashboard, access.SecurityRuleId, existAccessDict));
                return accesses;

            }

            if (access.Resource == ResourceType.Directory && access.AllowOperation == AllowOperationType.Read &&
                access.ResourceId != null)
                // определяем является ли ресурс директорией
            {
                string directoryId = access.ResourceId;
                string userId = access.UserId;

                // The directory id is compared as a string, so the caller must pass it in the same
                // text form that DirectoryId.ToString() produces.
                var appList = await _dbContext.Applications.Where(x => x.DirectoryId.ToString() == directoryId)
                    .Select(x => x.Id)
                    .ToListAsync();
                // Dashboards are collected for all applications of the directory at once; an empty
                // directory gives empty lists and no grants.
                var dashboardList = await _dbContext.Dashboards.Where(x => appList.Contains(x.ApplicationId))
                    .Select(x => x.Id)
                    .ToListAsync();

                foreach (var appId in appList)
                {
                    accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, appId, userId, rule.AllowOperations, ResourceType.Application,
                        access.SecurityRuleId, existAccessDict));
                    if (isDefaultExportDataRule)
                        accesses.AddRange(await AddRelationshipsWithCheckDB(rule, appId, userId,
                            new List<AllowOperationType>() { AllowOperationType.ExportData }, ResourceType.Application,
                            access.SecurityRuleId));
                }

                // Unlike the V2 method, dashboards here are granted regardless of the default app
                // rule.
                foreach (var dashboardId in dashboardList)
                {
                    accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, dashboardId, userId, rule.AllowOperations,
                        ResourceType.Dashboard, access.SecurityRuleId, existAccessDict));
                }

                // Model grants are keyed by application id and are issued only when the
                // ReadAllDashboardsInPublishedApp rule is enabled.
                if (isDefaultAppRule)
                {
                    foreach (var appId in appList)
                    {
                        accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, appId, userId, rule.AllowOperations, ResourceType.Model,
                            access.SecurityRuleId, existAccessDict));
                    }
                }
                return accesses;
            }

            // Any access that is not a read on a directory yields an empty list.
            return accesses;
        }

        
        /// <summary>
        /// Resources the directory rule can start from: a directory itself, or an application or
        /// dashboard whose directory can be looked up.
        /// </summary>
        private static bool IsResourceForDirectoryRule(ResourceType accessResource)
        {
            return accessResource switch
            {
                ResourceType.Directory or
                    ResourceType.Application
                    or ResourceType.Dashboard => true,
                _ => false
            };
        }

        /// <summary>
        /// При создании нового доступа на чтение/дашборд для одной записи проставляет доступ на экспорт данных (таблиц данных) этому же пользователю
        /// </summary>
        /// <param name="rule">Правило безопасности</param>
        /// <param name="access">Доступ</param>
        /// <param name="accessRecords">Записи прав доступа уже имевшихся в базе данных</param>
        /// <param name="accessDict">Словарь с записями уже имевшихся прав доступов для ресурса</param>
        /// <param name="dashsDict">Словарь дашбордов с приложениями, для указанного ресурса формируется список папок вложенными ресурсами</param>
        /// <returns></returns>
        public List<AccessRelationship> AddAccessesByRuleExportDataV2(SecurityRule rule, AccessRelationship access,
            List<AccessRecord> accessRecords,
            Dictionary<string, List<AllowOperationType>> accessDict,
            Dictionary<string, List<string>> dashsDict)
        {
            // Export-data variant: it gives the rule's operations to users who read an
            // application, targeting applications found through dashsDict.
            var accesses = new List<AccessRelationship>();
            if (access is not null) // параметр access нужен для проверки когда добавляется новое приложение в директорию, касательно правила
            {
                // Проверка, что доступ выдается на чтение данных для конкретного приложения
                if (access.Resource == ResourceType.Application && access.AllowOperation == AllowOperationType.Read &&
                    access.ResourceId != null)
                {
                    // A specific application read replaces whatever records the caller passed, so
                    // only this one application and user are processed.
                    accessRecords = [new(access.ResourceId, access.UserId)];
                }

                // На случай, если добавляем приложение в "Заблокированную директорию"
                if (access.Resource == ResourceType.Application && access.AllowOperation == AllowOperationType.Read &&
                    access.ResourceId == null)
                {
                    // A chain application read (null id) is passed straight through as a chain
                    // grant using the rule's operations.
                    accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, null, access.UserId, rule.AllowOperations, access.SecurityRuleId, accessDict));
                    return accesses;
                }
            }

            // With no records, for example when access is null and the caller passed an empty
            // list, there is nothing to grant.
            if (accessRecords.Count == 0)
            {
                return accesses;
            }

            // resourceUsersDict maps each resource id to the users holding the recorded accesses
            // on it.
            var resourceUsersDict = GetResourceIdToUsersDictionary(accessRecords);

            // An entry of dashsDict is kept when the first id in its value list is a key of
            // resourceUsersDict; a missing list or an empty one yields null for that id.
            var dashAppContains = dashsDict.Where(x => resourceUsersDict.Keys.Contains(x.Value?.FirstOrDefault()));

            // Each matching entry becomes one group, so two entries with the same first value
            // produce two groups with the same Id and repeat the calls for those users.
            var dashsToAppsDict = dashAppContains.Select(x => new
            {
                Id = x.Value?.FirstOrDefault(),
                UsersIds = resourceUsersDict[x.Value?.FirstOrDefault()],
            });

            foreach (var group in dashsToAppsDict)
            {
                foreach (var userId in group.UsersIds)
                {
                    // Without an incoming access the security rule id passed on is null.
                    accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, group.Id, userId, rule.AllowOperations,
                        access?.SecurityRuleId, accessDict));
                }
            }
            
            return accesses;
        }

        /// <summary>
        /// Добавляет доступ на чтение для всех дашбордов в "ГО", если создали доступ на чтение для приложения в текущем/любом "ГО"
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="access"></param>
        /// <param name="existAccessDict"></param>
        /// <returns></returns>
        public async Task<List<AccessRelationship>> AddAccessesByRuleReadAllDashboardsInPublishedApp(SecurityRule rule,
            AccessRelationship access, Dictionary<string, List<AllowOperationType>> existAccessDict)
        {
            var accesses = new List<AccessRelationship>();
            List<AccessRecord> accessRecords = new();

            // Случай вызова из метода AddAccessesByRuleDirectory
            if (access is null)
            {
                // With no triggering access, every recorded application read access in the
                // database becomes a source of dashboard grants.
                accessRecords = await GetReadAccessForAllApplications();
            }
            else
            {
                // Проверка, что доступ выдается на чтение данных для конкретного приложения
                // случай для кнопки "Доступ" в UI приложения
                if (access.Resource == ResourceType.Application && access.AllowOperation == AllowOperationType.Read &&
                    access.ResourceId != null)
                {
                    // A specific application read supplies the only record; a non-null access of
                    // any other kind leaves the list empty, and the method returns nothing.
                    accessRecords.Add(new(access.ResourceId, access.UserId));
                }

                // На случай, если добавляем приложение в "Заблокированную директорию"
                if (access.Resource == ResourceType.Application && access.AllowOperation == AllowOperationType.Read &&
                    access.ResourceId == null)
                {
                    // A chain application read is granted through the database-checking overload
                    // with a null resource id, then the method returns.
                    accesses.AddRange(await AddRelationshipsWithCheckDB(rule, null, access.UserId,
                        rule.AllowOperations, access.SecurityRuleId));
                    return accesses;
                }

            }

            if (accessRecords.Count == 0)
            {
                return accesses;
            }

            var resourceUsersDict = GetResourceIdToUsersDictionary(accessRecords);
            HashSet<string> listUsers = new();

            // Loads each application whose id, as a string, has recorded users, together with its
            // dashboard ids as strings and the users mapped to it.
            var dbObjList = await _dbContext.Applications.Include(app => app.Dashboards)
                .Where(x => resourceUsersDict.Keys.Contains(x.Id.ToString()))
                .Select(y => new AppRecord(y.Id, resourceUsersDict[y.Id.ToString()], y.Dashboards.Select(k => k.Id.ToString())))
                .ToListAsync();

            // Every user of an application receives the rule's operations on every dashboard of
            // that application.
            foreach (var objInfo in dbObjList)
            {
                foreach (var userId in objInfo.Users)
                {
                    listUsers.Add(userId);
                    foreach (var dashId in objInfo.List)
                    {
                        accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, dashId, userId, rule.AllowOperations,
                            access?.SecurityRuleId, existAccessDict));
                    }
                }
            }
            return accesses;
        }

        /// <summary>
        /// Specific application read accesses only; chain accesses with a null ResourceId are
        /// excluded because they name no application.
        /// </summary>
        private Task<List<AccessRecord>> GetReadAccessForAllApplications()
        {
            return _dbContext.AccessRelationships
                .Where(x =>
                    x.Resource == ResourceType.Application && x.AllowOperation == AllowOperationType.Read &&
                    x.ResourceId != null)
                .Select(y => new AccessRecord(y.ResourceId, y.UserId))
                .ToListAsync();
        }


        /// <summary>
        /// Добавляет доступ на чтение для всех дашбордов в "ГО", если создали доступ на чтение для приложения в текущем/любом "ГО"
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="access"></param>
        /// <param name="accessRecords"></param>
        /// <param name="accessDict"></param>
        /// <param name="dashsDict"></param>
        /// <returns></returns>
        public List<AccessRelationship> AddAccessesByRuleReadAllDashboardsInPublishedAppV2(SecurityRule rule,
            AccessRelationship access, List<AccessRecord> accessRecords,
            Dictionary<string, List<AllowOperationType>> accessDict,
            Dictionary<string, List<string>> dashsDict)
        {
            var accesses = new List<AccessRelationship>();
            // Unlike the async variant, a non-null access that is not an application read leaves
            // the caller's accessRecords in use.
            if (access is not null) // параметр access нужен для проверки когда добавляется новое приложение в директорию, касательно правила
            {
                // Проверка, что доступ выдается на чтение данных для конкретного приложения
                if (access.Resource == ResourceType.Application && access.AllowOperation == AllowOperationType.Read &&
                    access.ResourceId != null)
                {
                    accessRecords = [new(access.ResourceId, access.UserId)];
                }

                // На случай, если добавляем приложение в "Заблокированную директорию"
                if (access.Resource == ResourceType.Application && access.AllowOperation == AllowOperationType.Read &&
                    access.ResourceId == null)
                {
                    accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, null, access.UserId, rule.AllowOperations, access.SecurityRuleId, accessDict));
                    return accesses;
                }
            }
            
            if (accessRecords.Count == 0)
            {
                return accesses;
            }
            var resourceUsersDict = GetResourceIdToUsersDictionary(accessRecords);

            HashSet<string> listUsers = new();
            // Here dashsDict is keyed by application id with its dashboard ids as value. For
            // example, {"7": ["101","102"]} with users u1 and u2 on "7" gives four calls: u1/101,
            // u1/102, u2/101, u2/102.
            var dbObjList = dashsDict.Where(x => resourceUsersDict.ContainsKey(x.Key))
            .Select(y => new AppRecordV2(y.Key, resourceUsersDict[y.Key], y.Value));
            
            foreach (var objInfo in dbObjList)
            {
                foreach (var userId in objInfo.UsersIds)
                {
                    listUsers.Add(userId);
                    foreach (var dashId in objInfo.DashboardsIds)
                    {
                        accesses.AddRange(AddRelationshipsWithCheckDBV2(rule, dashId, userId, rule.AllowOperations,
                            access?.SecurityRuleId, accessDict));
                    }
                }
            }
            return accesses;
        }

        private async Task<int[]> GetDatasetIdsFromPublishedAppsAsync()
        {
            // Loads whole application rows from shared directories with their dataset links, then
            // flattens and de-duplicates the dataset ids in memory.
            return (await _dbContext.Applications
                    .Include(x => x.Directory)
                    .Include(z => z.ApplicationDataSets)
                    .Where(y => y.Directory.DirectoryType == DirectoryType.Shared)
                    .ToArrayAsync())
                .SelectMany(x => x.ApplicationDataSets)
                .Select(y => y.DataSetId).Distinct().ToArray();
        }

        /// <summary>
        /// Theme rule: a read access on a theme gives the same user the rule's operations on that
        /// same theme id.
        /// </summary>
        private IList<AccessRelationship> AddAccessesByRuleDublicateTheme(SecurityRule rule,
            AccessRelationship access, Dictionary<string, List<AllowOperationType>> accessDict)
        {
            // A null access or anything other than a theme read yields no grants.
            if (access is null || access.Resource != ResourceType.Theme || access.AllowOperation != AllowOperationType.Read)
            {
                return Array.Empty<AccessRelationship>();
            }

            // A null or disabled rule also yields nothing, so callers may pass the rule unchecked.
            if (rule is null || !rule.Enable)
            {
                return Array.Empty<AccessRelationship>();
            }

            return AddRelationshipsWithCheckDBV2(rule, access.ResourceId, access.UserId, rule.AllowOperations, access.SecurityRuleId, accessDict);
        }

        /// <summary>
        /// True only for the two dataset resource types.
        /// </summary>
        private static bool IsResourceForReadAllDatasetsInPublishedAppsRule(AccessRelationship access)
        {
            return access.Resource switch
            {
                ResourceType.DataSet or ResourceType.ClickhouseDataset => true,
                _ => false
            };
        }
    }
}
