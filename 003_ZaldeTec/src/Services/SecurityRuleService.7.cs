/*
 * Collects the security rules linked to an application export and attaches them to the export
 * view. Access relationships are read once per resource type and grouped into maps from rule id to
 * resource ids. The rule records come from SelectRulesByTypeAsync, narrowed by GetCurrentRules
 * against the exported names. User ids found in "Id" filters are turned into user names, then
 * AutoMapper builds one SecurityRuleExportView per rule.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.HelperModels;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services
{
    /// <summary>
    /// SecurityRuleService provides methods to work with SecurityRules
    /// </summary>
    public partial class SecurityRuleService : ISecurityRuleService
    {
        /// <summary>
        /// GetSecurityRulesExportViewAsync begins
        /// </summary>
        public async Task GetSecurityRulesExportViewAsync(ApplicationsExportView applicationsExportView)
        {
            // Ids are kept as strings to match the string ResourceId column, and this deferred
            // sequence is used inside the queries below.
            var applicationIds = applicationsExportView
                .ApplicationViews
                .Select(x => x.Id.ToString());
            var dashboardsMap = new Dictionary<string, string>();
            foreach (var app in applicationsExportView.ApplicationViews)
            {
                foreach (var dashboard in app.DashboardViews)
                    dashboardsMap[dashboard.Id.ToString()] = app.Id.ToString();
            }
            var dashboardsIds = applicationsExportView
                .ApplicationViews.SelectMany(x => x.DashboardViews)
                .Select(x => x.Id.ToString());
            // Grouping by SecurityRuleId makes every key unique, so the dictionary cannot hit a
            // duplicate key. For example, rows (R1, A), (R1, B) and (R2, A) give R1 → [A, B] and
            // R2 → [A].
            var appRules = await _dbContext.AccessRelationships
                .Where(x => applicationIds.Contains(x.ResourceId) && (int)x.Resource == (int)ResourceType.Application)
                .Select(x => new { x.SecurityRuleId, x.ResourceId })
                .GroupBy(x => x.SecurityRuleId)
                .ToDictionaryAsync(
                    x => x.Key,
                    y => y.Select(x => x.ResourceId));
            var dashboardRules = await _dbContext.AccessRelationships
                .Where(x => dashboardsIds.Contains(x.ResourceId) && (int)x.Resource == (int)ResourceType.Dashboard)
                .Select(x => new { x.SecurityRuleId, x.ResourceId })
                .GroupBy(x => x.SecurityRuleId)
                .ToDictionaryAsync(
                    x => x.Key,
                    y => y.Select(x => x.ResourceId));
            // Model relationships are matched against application ids, not dashboard ids, so model
            // rules are looked up per exported application.
            var modelRules = await _dbContext.AccessRelationships
                .Where(x => applicationIds.Contains(x.ResourceId) && (int)x.Resource == (int)ResourceType.Model)
                .Select(x => new { x.SecurityRuleId, x.ResourceId })
                .GroupBy(x => x.SecurityRuleId)
                .ToDictionaryAsync(
                    x => x.Key,
                    y => y.Select(x => x.ResourceId));

            var apps = applicationsExportView.ApplicationViews
                .Select(x => x.Name).ToList();
            var filterModel = $"[ {{ \"FilterType\" : \"{FilterType.Equals}\"}}]";

            // The same FilterType.Equals filter string is passed to all three
            // SelectRulesByTypeAsync calls. Each result is then narrowed with the matching list of
            // names: application names here, dashboard names and application names below.
            var currentAppRules = await SelectRulesByTypeAsync(ResourceType.Application, filterModel);
            currentAppRules = GetCurrentRules(currentAppRules, apps);

            var dashboardApps = applicationsExportView.ApplicationViews
                .SelectMany(x => x.DashboardViews).Select(x => x.Name).ToList();
            var currentDashboardRules = await SelectRulesByTypeAsync(ResourceType.Dashboard, filterModel);
            currentDashboardRules = GetCurrentRules(currentDashboardRules, dashboardApps);

            var currentModelRules = await SelectRulesByTypeAsync(ResourceType.Model, filterModel);
            currentModelRules = GetCurrentRules(currentModelRules, apps);

            var appRulesUserFilter = currentAppRules.SelectMany(x => x.UserFilter)
                .ToList();
            var dashboardRulesUserFilter = currentDashboardRules.SelectMany(x => x.UserFilter)
                .ToList();
            var modelRulesUserFilter = currentModelRules.SelectMany(x => x.UserFilter)
                .ToList();

            // Only filters whose Attribute is exactly "Id" contribute values. Distinct keeps each
            // user id once, so the user service is asked about each id a single time.
            var userIds = appRulesUserFilter
                .Union(dashboardRulesUserFilter)
                .Union(modelRulesUserFilter)
                .Where(x => x.Attribute == "Id")
                .SelectMany(x => x.Values)
                .Distinct();
            var usersMap = await _usersService.GetUserNamesByIdsDictionary(userIds);

            // Only application and dashboard rules have their filter values renamed through
            // usersMap; model rules are exported with their filter values as stored.
            RenameSecurityFiltersValues(currentAppRules, usersMap);
            RenameSecurityFiltersValues(currentDashboardRules, usersMap);

            var securityRuleExportViews = new List<SecurityRuleExportView>();

            foreach (var rule in currentAppRules)
            {
                var securityRuleViewModel = _mapper.Map<SecurityRuleExportView>(rule);
                // A rule with no matching relationship keeps whatever AppIds the mapper produced.
                // Otherwise each ResourceId is parsed with new Guid, which throws FormatException
                // for a non-GUID string, and ToHashSet drops repeats.
                if(appRules.TryGetValue(rule.Id,out var ids))
                    securityRuleViewModel.AppIds = ids.Select(x=>new Guid(x)).ToHashSet();
                securityRuleExportViews.Add(securityRuleViewModel);
            }

            foreach (var rule in currentDashboardRules)
            {
                var securityRuleViewModel = _mapper.Map<SecurityRuleExportView>(rule);
                // For dashboard rules the AppIds property is filled with dashboard ids taken from
                // dashboardRules.
                if(dashboardRules.TryGetValue(rule.Id,out var ids))
                    securityRuleViewModel.AppIds = ids.Select(x=>new Guid(x)).ToHashSet();
                securityRuleExportViews.Add(securityRuleViewModel);
            }
            foreach (var rule in currentModelRules)
            {
                var securityRuleViewModel = _mapper.Map<SecurityRuleExportView>(rule);
                if(modelRules.TryGetValue(rule.Id,out var ids))
                    securityRuleViewModel.AppIds = ids.Select(x=>new Guid(x)).ToHashSet();
                securityRuleExportViews.Add(securityRuleViewModel);
            }

            // The assignment replaces any previous list, so calling the method again rebuilds the
            // export rather than appending to it.
            applicationsExportView.SecurityRuleExportViews = securityRuleExportViews;
        }
    }
}
