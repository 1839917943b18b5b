/*
 * Loads an application's child collections and, when publishing, overwrites the application named
 * by the published copy's OriginalId with that copy. ReplaceApplicationAsync first bulk-deletes
 * the target's child rows. It then moves the calendar, auto-saves, restrictions, variables and
 * model relationships to the target's id. It maps the published data onto the target while keeping
 * the target's name, and queues the target's own dashboards for removal. Deletes run at once in
 * the database, but the updates and removals are only tracked on _db, so saving is left to the
 * caller.
 */
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Constants;
using ZaldeTec.Core.Models.Applications;
using ZaldeTec.Core.Models.DataSets;
using ZaldeTec.Core.Models.Dashboards;
using ZaldeTec.Core.Models.Dashboards.PropertiesModels;
using ZaldeTec.Core.Models.Filters;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.Condition;
using ZaldeTec.Core.SerializationTypes.DataFuncExp;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Extensions;
using ZaldeTec.FiltersDataLoading;
using ZaldeTec.Global;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes.Condition;
using ZaldeTec.SerializationTypes.DataFuncExp;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.AdminPanel;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Parameters;
using Dashboard = ZaldeTec.Models.Dashboard;

namespace ZaldeTec.Services;

public sealed partial class ApplicationService
{
    /// <summary>
    /// Each collection is loaded by its own query filtered on applicationId, and only dashboards
    /// also load their Items. The given entity is changed in place and returned.
    /// </summary>
    private async Task<Models.Application> FetchRelatedEntitiesAsync(Models.Application application, int applicationId)
    {
        application.Dashboards = await GetApplicationDataAsync<Dashboard>(x => x.ApplicationId == applicationId,
            x => x.Items);

        application.ApplicationFormulas = await GetApplicationDataAsync<ApplicationFormula>(
            x => x.ApplicationId == applicationId);
        application.ApplicationGroups = await GetApplicationDataAsync<ApplicationGroup>(x => x.ApplicationId ==
            applicationId);
        application.FilterBookmarks = await GetApplicationDataAsync<FilterBookmark>(x => x.ApplicationId == applicationId);
        application.ApplicationDataSets = await GetApplicationDataAsync<ApplicationDataSet>(x => x.ApplicationId ==
            applicationId);
        application.ApplicationDataSources = await GetApplicationDataAsync<ApplicationDataSource>(x => x.ApplicationId ==
            applicationId);

        return application;
    }

    #region Publish Application

    private async Task<Models.Application> ReplaceApplicationAsync(string userId, Models.Application publishedApplication)
    {
        var destApp = await GetApplicationElementAsync<Models.Application>(
            x => x.Id == publishedApplication.OriginalId);

        // Clears the target's old child rows before the published collections are mapped onto it.
        await DeleteOldEntitiesAsync(destApp.Id, userId);

        await ReplaceCalendarAsync(publishedApplication.Id, destApp.Id);

        // Must run before Dashboards is set to null further down, because it reads the dashboard
        // ids from that list.
        await ReplaceAutoSavesAsync(publishedApplication, destApp);

        var oldAppName = destApp.Name;
        // Personal bookmarks are dropped from the published copy before mapping, so only the other
        // bookmark types reach the target.
        publishedApplication.FilterBookmarks.RemoveAll(x => x.Type == DirectoryType.Personal);
        _mapper.Map(publishedApplication, destApp);

        destApp.Directory = await GetApplicationElementAsync<Models.Directory>(x => x.Id == destApp.DirectoryId);
        
        // Restores the target's name, which the mapping step would otherwise replace with the
        // published copy's name.
        destApp.Name = oldAppName;
        destApp.Dashboards = publishedApplication.Dashboards;

        await ReplaceDashboardsInSharedResources(publishedApplication);
        
        // These are the target's existing dashboards, marked for removal. The published dashboards
        // were just assigned to destApp.Dashboards instead.
        var dashboards = await _db.Dashboards.Where(x => x.ApplicationId == destApp.Id).ToListAsync();
        _db.RemoveRange(dashboards);

        // Detaches the dashboards from the published entity, so they stay reachable only through
        // destApp.
        publishedApplication.Dashboards = null;
        
        var restrictions = await _restrictionsService.GetRestrictionsByAppId(publishedApplication.Id);

        restrictions.ForEach(x =>
        {
            x.ApplicationId = destApp.Id;
            // Restrictions moved to the target are always unlocked.
            x.IsLocked = false;
        });

        _db.UpdateRange(restrictions);

        var variables = await GetApplicationDataAsync<Variable>(x => x.ApplicationId == publishedApplication.Id);

        variables.ForEach(x =>
        {
            x.ApplicationId = destApp.Id;
        });
        _db.UpdateRange(variables);

        var modelRelationships = await GetApplicationDataAsync<ModelRelationship>(x => x.ApplicationId == publishedApplication.Id);

        modelRelationships.ForEach(x =>
        {
            x.ApplicationId = destApp.Id;
        });
        _db.UpdateRange(modelRelationships);
        
        return destApp;
    }

    /// <summary>
    /// ExecuteDeleteAsync sends each DELETE straight to the database without going through the
    /// change tracker. Each call removes its rows before SaveChanges is ever called.
    /// </summary>
    private async Task DeleteOldEntitiesAsync(int appId, string userId)
    {
        await _db.ApplicationFormulas.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ApplicationGroups.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.FilterBookmarks.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ApplicationDataSets.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ApplicationDataSources.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ModelRelationships.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.Restrictions.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.Variables.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
    }

    private async Task ReplaceAutoSavesAsync(Models.Application publishedApplication, Models.Application app)
    {
        // The auto-saves are matched by the published dashboards' ids. For each match, the
        // application id stored inside its JSON is rewritten to the target's id.
        var dashboardIds = publishedApplication.Dashboards.Select(x => x.Id).ToList(); 

        var autoSaves = await _db.AutoSavedDashboardData.Where(x => dashboardIds.Contains(x.DashboardId)).ToListAsync();

        autoSaves.ForEach(x => DeleteOrReplaceAutoSave(x, app.Id.ToString()));
    }

    /// <summary>
    /// If dashboard.application_id is present, it is set to the target id as a string. For example,
    /// {"dashboard":{"application_id":"5"}} becomes "12" for target 12. Data without that key is
    /// left unchanged. Any exception, such as unparsable JSON, marks the auto-save for removal
    /// instead.
    /// </summary>
    private void DeleteOrReplaceAutoSave(AutoSavedDashboardData autoSave, string appId)
    {
        try
        {
            var data = JsonNode.Parse(autoSave.DataTyped.RootElement.ToString());
            if (data?["dashboard"]?["application_id"] == null)
            {
                return;
            }

            data["dashboard"]["application_id"] = appId;
            autoSave.DataTyped = JsonSerializer.SerializeToDocument(data);
        }
        catch
        {
            _db.AutoSavedDashboardData.Remove(autoSave);
        }
    }

    #endregion

    /// <summary>
    /// Returns every row matching the predicate. When include is given, that one navigation
    /// property is eagerly loaded.
    /// </summary>
    private async Task<List<T>> GetApplicationDataAsync<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>>? include = null)
        where T : class
    {
        if (include != null)
        {
            return await _db.Set<T>().Where(predicate).Include(include).ToListAsync();
        }
        return await _db.Set<T>().Where(predicate).ToListAsync();
    }

    /// <summary>
    /// Returns the first row matching the predicate, or null if none matches. Include works the
    /// same way as in GetApplicationDataAsync.
    /// </summary>
    private async Task<T?> GetApplicationElementAsync<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>>? include = null) where T : class
    {
        if (include != null)
        {
            return await _db.Set<T>().AsQueryable().Include(include).FirstOrDefaultAsync(predicate);
        }
        return await _db.Set<T>().AsQueryable().FirstOrDefaultAsync(predicate);
    }
}
