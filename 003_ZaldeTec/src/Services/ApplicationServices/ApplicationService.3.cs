/*
 * Moves a published application copy into another directory, replaces a destination application
 * with the content of a published one, lists applications for an admin page and passes import
 * calls through to the importer. All steps share the one _db context: some changes are only staged
 * on it, some methods call SaveChangesAsync, which also writes whatever earlier steps staged, and
 * ExecuteDeleteAsync calls delete rows at once without the change tracker. Moving and replacing
 * both follow the ExternalId/OriginalExternalId link to find the counterpart record, then rebind
 * filters and expression references from one application id to the other through
 * UpdateApplicationIdAsync; replacing also moves restrictions, model relationships and the
 * calendar. Resource notifications go through _resourceMediator after the data changes they
 * describe.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Cache;
using ZaldeTec.Cache.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.CronExpression;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.ExternalModels;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Names;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Orders;
using ZaldeTec.Core.Query.Orders.Orderable;
using ZaldeTec.Core.SharedModels;
using ZaldeTec.Core.SharedModels.Query.Filters;
using ZaldeTec.Core.SharedModels.Query.Filters.Concrete;
using ZaldeTec.Core.SharedModels.Query.Orders;
using ZaldeTec.Core.SharedModels.QueryConstructor;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DataSourceDTOs;
using ZaldeTec.DTOs.DirectoryDTOs;
using ZaldeTec.DTOs.GroupDTOs;
using ZaldeTec.DTOs.RestrictionDTOs;
using ZaldeTec.DTOs.VisualizationDTOs;
using ZaldeTec.ExternalUserImport;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Extensions;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Models.Scheduler;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ApplicationServices.ModelSensitiveData;
using ZaldeTec.Services.ApplicationServicesHelpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Restrictions;
using ZaldeTec.Services.SchedulerServices;
using ZaldeTec.Services.Services;
using ZaldeTec.Services.Services.SignalR;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Arrangement;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Group;
using ZaldeTec.ViewModels.Restriction;
using ZaldeTec.ViewModels.Share;
using Hangfire;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using NLog.Fluent;
using ZaldeTec.Core.Excel;
using ZaldeTec.Core.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models.Links;
using ZaldeTec.Services.DataSetProcessing;
using ZaldeTec.Services.DataSetProcessing.StrategyProcessors.ReadStrategy;
using ZaldeTec.Services.Interfaces.Services;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Interfaces.Repositories;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Services.ApplicationServices.ExportImportApplications.Models;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using ZaldeTec.Models.ModelRelationships.ModelEntities;
using ZaldeTec.Models.DataSet;
using ZaldeTec.Clickhouse.Services;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;


namespace ZaldeTec.Services.ApplicationServices;

/// <inheritdoc />
public sealed partial class ApplicationService : IApplicationService
{
    /// <summary>
    /// Returns the requested ids that have no directory row, keeping the order and repeats of the
    /// input; for [3, 7, 9] with directories 3 and 9 present the result is [7], and an empty input
    /// gives an empty array.
    /// </summary>
    private async Task<int[]> GetNonExistentDirectoryIdsAsync(int[] destinationDirIds)
    {
        // Only the matching ids are fetched, untracked, so the check below compares plain integers
        // instead of entities.
        var directoryIds = await _db.Directories.AsNoTracking()
            .Where(d => destinationDirIds.Contains(d.Id))
            .Select(x => x.Id)
            .ToListAsync();

        // The membership test runs in memory against the fetched list, one linear scan per
        // requested id.
        return destinationDirIds.Where(x => !directoryIds.Contains(x)).ToArray();
    }

    /// <summary>
    /// Returns the subset of requested ids whose directory is Personal; ids with no directory row
    /// do not appear, and the order follows the database result rather than the input.
    /// </summary>
    private async Task<int[]> GetPersonalDirectoryIdsAsync(int[] destinationDirIds)
    {
        return await _db.Directories.AsNoTracking()
            .Where(d => destinationDirIds.Contains(d.Id) && d.DirectoryType == DirectoryType.Personal)
            .Select(x => x.Id)
            .ToArrayAsync();
    }

    /// <summary>
    /// Finds the application derived from applicationId (the row whose OriginalExternalId equals
    /// its ExternalId), moves that copy's content and directory through UpdateApplicationAsync and
    /// then sends notifications. Either lookup failing throws ApplicationNotFoundException; when
    /// the copy already sits in directoryId nothing is changed and NotModified is returned.
    /// </summary>
    internal async Task<IOperationResult<Application>> MoveApplicationAsync(int applicationId, int directoryId,
        bool overrideApplication, bool needPublish)
    {
        var application = await _db.Applications.FirstOrDefaultAsync(x => x.Id == applicationId);

        if (application == null)
        {
            throw new ApplicationNotFoundException();
        }

        // The counterpart is matched by OriginalExternalId against the loaded application's
        // ExternalId; if several rows match, the first one returned is used.
        var publishedApplication = await _db.Applications
            .FirstOrDefaultAsync(x => x.OriginalExternalId == application.ExternalId);

        if (publishedApplication == null)
        {
            throw new ApplicationNotFoundException();
        }

        // This early return keeps a move into the same directory from touching data or sending
        // notifications.
        if (publishedApplication.DirectoryId == directoryId)
        {
            return OperationResult<Application>.NotModified();
        }

        // The returned entity is the record the copy was mapped onto, not publishedApplication
        // itself, and it is what the notifications below describe.
        var updated = await UpdateApplicationAsync(publishedApplication, directoryId);

        if (updated == null)
        {
            throw new Exception("Failed to update application");
        }

        // With needPublish the application's group links are split: FullAccess groups receive
        // Updated, groups with any other access level receive Moved, after a general Updated
        // notice for the moved entity and a Published notice for the application loaded by id.
        if (needPublish)
        {
            var notifyGroups = await _db.ApplicationGroups
                .Where(p => p.ApplicationId == updated.Id)
                .ToListAsync();
            var otherGroups = notifyGroups
                .Where(p => p.AccessLevel != AccessLevel.FullAccess)
                .ToList();
            var fullAccessGroups = notifyGroups
                .Where(p => p.AccessLevel == AccessLevel.FullAccess)
                .ToList();

            await _resourceMediator.Notify(updated, ChangeType.Updated);
            await _resourceMediator.Notify(application, ChangeType.Published);

            await _resourceMediator.Notify(updated,fullAccessGroups, ChangeType.Updated);
            await _resourceMediator.Notify(updated, otherGroups, ChangeType.Moved);
        }
        else
        {
            // Without publishing only the single general Updated notice is sent, with no per-group
            // notices.
            await _resourceMediator.Notify(updated, ChangeType.Updated);
        }

        return OperationResult<Application>.Success();
    }

    /// <summary>
    /// Copies application onto the record whose ExternalId equals application.OriginalExternalId,
    /// gives it directoryId and saves; reached from MoveApplicationAsync, that record carries the
    /// ExternalId of the application first loaded by id. If directoryId names an existing
    /// directory, every dataset linked to the updated application is then deleted together with its
    /// partition, storage and scheduler rows.
    /// </summary>
    private async Task<Application> UpdateApplicationAsync(Application application, int directoryId)
    {
        // From MoveApplicationAsync this is always true, because equal directories return
        // NotModified before this method is called.
        var hasChanged = application.DirectoryId != directoryId;

        var appTask = GetApplicationElementAsync<Application>(x => x.ExternalId == application.OriginalExternalId);
        // AutoMapper copies the configured members of application onto the tracked entity found
        // above, so the change is saved on that existing row.
        var updatedApplication = _mapper.Map(application, await appTask);

        updatedApplication.DirectoryId = directoryId;

        // Filters, user filters and expression references still pointing at the copy's id are
        // rebound to the updated application's id before saving.
        await UpdateApplicationIdAsync(application.Id, updatedApplication.Id, default);

        // Persists the mapped members and the new DirectoryId before any dataset cleanup starts,
        // so they stay saved even if a later step throws.
        await _db.SaveChangesAsync();

        // If the target directory row does not exist, the saved move stands but permissions and
        // dataset cleanup are skipped.
        var directory = await _db.Directories.FirstOrDefaultAsync(d => d.Id == directoryId);
        if (directory == null)
        {
            return updatedApplication;
        }

        if (hasChanged)
        {
            // Group permissions for the new directory are added only when the directory actually
            // changed.
            await AddPermissionsForGroupsAsync(directory, updatedApplication);
        }

        // Deferred query, not materialized: it is embedded here as a subquery and run again when
        // task assignments are looked up, by which time the datasets have been removed and saved.
        var dataSetIds = _db.ApplicationDataSets
            .Where(x => x.ApplicationId == updatedApplication.Id)
            .Select(x => x.DataSetId);

        var dataSets = await _db.DataSets
            .Where(x => dataSetIds.Contains(x.Id))
            .ToArrayAsync();

        // Per-type cleanup runs immediately through ExecuteDeleteAsync, ahead of the tracked
        // removal saved later; a type matching none of the branches only gets its related
        // collections loaded.
        foreach (var dataSet in dataSets)
        {
            if (dataSet.DataSetType == DataSetType.EvvivioHourly)
            {
                // The cast expects hourly datasets to carry
                // EvvivioFileHourlyDataSetStrategyOptions; options of another type throw
                // InvalidCastException and stop the loop.
                await RemoveImportTablesAsync(dataSet.Id, (EvvivioFileHourlyDataSetStrategyOptions)dataSet.LoadOptions);
            }

            // Hourly and IntversoPbi datasets both use partition agent and reload partition rows,
            // so these are cleared for either type.
            if (dataSet.DataSetType == DataSetType.EvvivioHourly || dataSet.DataSetType == DataSetType.IntversoPbi)
            {
                await _db.PartitionAgents
                    .Where(pa => pa.DataSetId == dataSet.Id)
                    .ExecuteDeleteAsync();
                await _db.DataSetReloadPartitions
                    .Where(drp => drp.DataSetId == dataSet.Id)
                    .ExecuteDeleteAsync();
            }

            // Default datasets use storage partitions, hash tables and final tables instead of
            // agents; all four row sets are deleted for them.
            if (dataSet.DataSetType == DataSetType.Default)
            {
                await _db.PartitionStorages
                    .Where(pa => pa.DataSetId == dataSet.Id)
                    .ExecuteDeleteAsync();
                await _db.DataSetReloadPartitions
                    .Where(drp => drp.DataSetId == dataSet.Id)
                    .ExecuteDeleteAsync();
                await _db.StorageHashTables
                    .Where(pa => pa.DataSetId == dataSet.Id)
                    .ExecuteDeleteAsync();
                await _db.FinalTables
                    .Where(pa => pa.DataSetId == dataSet.Id)
                    .ExecuteDeleteAsync();
            }

            // Loads the dataset's dependent collections into the context so the tracked removal
            // below also reaches them under the model's delete behaviour; relations and present
            // column groups belong to each source query and are loaded per query once
            // SourceQueries is filled.
            await _db.AttachedColumnGroups(dataSet).LoadAsync();
            await _db.SourceQueries(dataSet).LoadAsync();

            foreach (var query in dataSet.SourceQueries)
            {
                await _db.Relations(query).LoadAsync();
                await _db.PresentColumnGroups(query).LoadAsync();
            }

            await _db.HeadsColumnGroups(dataSet).LoadAsync();
            await _db.PartitionColumns(dataSet).LoadAsync();
        }

        // All linked datasets are removed in one batch; nothing is deleted from them until the
        // save below.
        _db.RemoveRange(dataSets);

        await _db.SaveChangesAsync();

        // Scheduler rows are removed by name; each call gets a function building one job name from
        // a dataset, covering the (P), plain and (S) naming patterns.
        await RemoveQuartzTranRowsAsync(dataSet => $"dataset \"(P){dataSet.Id}\" model sync");
        await RemoveQuartzTranRowsAsync(dataSet => $"dataset \"{dataSet.Id}\" model sync");
        await RemoveQuartzTranRowsAsync(dataSet => $"dataset \"(S){dataSet.Id}\" partitions and final table sync");

        // Assignments are matched through the deferred id query, so the rows found depend on the
        // link rows left after the dataset save.
        var datasetTaskAssignment = await _db.DatasetTaskAssignments
            .Where(p => dataSetIds.Contains(p.DatasetId))
            .ToArrayAsync();

        _db.RemoveRange(datasetTaskAssignment);

        await _db.SaveChangesAsync();

        return updatedApplication;
    }

    /// <summary>
    /// Replaces each related collection on application with a fresh query result filtered by
    /// applicationId, not by application.Id; dashboards come with their Items. The queries run one
    /// after another because a DbContext does not allow parallel operations.
    /// </summary>
    private async Task<Application> FetchRelatedEntitiesAsync(Application application, int applicationId)
    {
        application.Dashboards =
            await GetApplicationDataAsync<Dashboard>(x => x.ApplicationId == applicationId, x => x.Items);
        application.ApplicationGroups =
            await GetApplicationDataAsync<ApplicationGroup>(x => x.ApplicationId == applicationId);
        application.FilterBookmarks =
            await GetApplicationDataAsync<FilterBookmark>(x => x.ApplicationId == applicationId);
        application.ApplicationDataSets =
            await GetApplicationDataAsync<ApplicationDataSet>(x => x.ApplicationId == applicationId);
        application.ApplicationDataSources =
            await GetApplicationDataAsync<ApplicationDataSource>(x => x.ApplicationId == applicationId);

        return application;
    }

    /// <summary>
    /// Overwrites the application that publishedApplication was copied from (found by
    /// OriginalExternalId) with the copy's content, keeping its name, and moves the copy's
    /// dashboards, restrictions, filters, relationships and calendar to it. Order matters: the
    /// destination's old links are bulk-deleted first, then dashboards are swapped and saved, and
    /// only then are restrictions and relationships rebound; those restriction and relationship
    /// updates are staged on the context and not saved here.
    /// </summary>
    private async Task<Application> ReplaceApplicationAsync(Application publishedApplication)
    {
        var destApp = await GetApplicationElementAsync<Application>(
            x => x.ExternalId == publishedApplication.OriginalExternalId,
            i => i.Dashboards);

        if (destApp == null)
        {
            throw new ApplicationNotFoundException();
        }

        // These ExecuteDeleteAsync bulk deletes run directly in the database, so the rows are gone
        // before anything below is saved.
        await DeleteOldEntitiesAsync(destApp.Id);

        await ReplaceCalendarAsync(publishedApplication.Id, destApp.Id);

        // Auto-saves of the copy's dashboards are only marked for removal here; they are deleted
        // by the SaveChangesAsync that follows the dashboard swap.
        await ReplaceAutoSavesAsync(publishedApplication);

        // The destination keeps its own name: it is captured before AutoMapper overwrites it and
        // restored after the mapping.
        var oldAppName = destApp.Name;

        // Personal bookmarks are dropped from the copy's list so they are not part of what is
        // mapped onto the destination.
        publishedApplication.FilterBookmarks.RemoveAll(x => x.Type == DirectoryType.Personal);

        _mapper.Map(publishedApplication, destApp);
        // The Directory navigation is reloaded by DirectoryId after mapping, so it matches the
        // destination's DirectoryId.
        destApp.Directory = await GetApplicationElementAsync<Directory>(x => x.Id == destApp.DirectoryId);
        destApp.Name = oldAppName;

        // The destination takes over the copy's dashboard objects in a new list; their OriginalId
        // still holds the id used below to find the destination dashboards they replace.
        destApp.Dashboards = publishedApplication.Dashboards.ToList();

        await ReplaceDashboardsInSharedResources(publishedApplication);

        // For example, copy dashboards with OriginalId 0, 12 and 15 select destination dashboards
        // 12 and 15 for removal; the one with 0 has no counterpart and is simply added.
        var dashIds = publishedApplication.Dashboards
            .Where(x => x.OriginalId != default)
            .Select(x => x.OriginalId);

        var dashboardsToRemove = await _db.Dashboards
            .Where(x => x.ApplicationId == destApp.Id && dashIds.Contains(x.Id))
            .ToListAsync();

        _db.RemoveRange(dashboardsToRemove);

        await _db.SaveChangesAsync();

        // OriginalId is cleared only after the save above, so this reset stays staged for a later
        // save.
        destApp.Dashboards.ForEach(x => x.OriginalId = 0);

        // Each removed dashboard entity is announced as Updated after its deletion has been saved.
        foreach (var db in dashboardsToRemove)
        {
            await _resourceMediator.Notify(db, ChangeType.Updated);
        }

        publishedApplication.Dashboards = null;
        publishedApplication.ApplicationDataSets = null;

        //update restrictions
        var restrs = await _restrictionsService.GetRestrictionsByAppId(publishedApplication.Id);
        // Restrictions move to the destination and are unlocked; UpdateRange only stages this.
        restrs.ForEach(x =>
        {
            x.ApplicationId = destApp.Id;
            x.IsLocked = false;
        });
        _db.UpdateRange(restrs);

        // Filters and expression references are rebound with the default token, since this method
        // takes none.
        await UpdateApplicationIdAsync(publishedApplication.Id, destApp.Id);

        //update model relationships
        var relationships = await GetApplicationDataAsync<ModelRelationshipBase>(x =>
            x.ApplicationId == publishedApplication.Id);
        // Every model relationship of the copy is re-pointed at the destination; the destination's
        // own raw, shadow and shadow-preview relationships were deleted at the start.
        relationships.ForEach(x => { x.ApplicationId = destApp.Id; });
        _db.UpdateRange(relationships);

        return destApp;
    }

    /// <summary>
    /// Rebinds application filters, expression references and user filters from one application id
    /// to another, one record at a time through their services, each time passing a copy made with
    /// the record's with expression. The first failed lookup or failed filter update throws its
    /// stored exception; updates already made before it are not undone here.
    /// </summary>
    private async Task UpdateApplicationIdAsync(int fromApplicationId, int toApplicationId, CancellationToken cToken = default)
    {
        var applicationFilters = await _applicationFilterService.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = fromApplicationId
            }
        }, cToken);

        // Only Ok and Error are handled; any other status skips the updates without raising.
        switch (applicationFilters.Status)
        {
            case StatusOperation.Ok:
                foreach (var applicationFilter in applicationFilters.Result)
                {
                    var updatingResult = await _applicationFilterService.UpdateApplicationFiltersAsync(applicationFilter.Id, applicationFilter with
                    {
                        ApplicationId = toApplicationId
                    }, cToken);

                    if (updatingResult.Status == StatusOperation.Error)
                    {
                        throw updatingResult.Exception;
                    }
                }

                break;
            case StatusOperation.Error:
                throw applicationFilters.Exception;
        }

        var expApps = await _expressionApplicationReferenceRepository.GetAllWhereAsync(new ExpressionApplicationReferenceRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = fromApplicationId
            }
        }, cToken);

        foreach (var expressionApplicationReference in expApps)
        {
            await _expressionApplicationReferenceRepository.UpdateAsync(expressionApplicationReference.Id, expressionApplicationReference with
            {
                ApplicationId = toApplicationId
            }, cToken);
        }

        var userFilters = await _userFilterService.GetAllWhereAsync(new UserFiltersRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = fromApplicationId
            }
        }, cToken);

        switch (userFilters.Status)
        {
            case StatusOperation.Ok:
                foreach (var userFilter in userFilters.Result)
                {
                    var updatingResult = await _userFilterService.UpdateUserFilter(userFilter.Id, userFilter with
                    {
                        ApplicationId = toApplicationId
                    }, cToken);

                    if (updatingResult.Status == StatusOperation.Error)
                    {
                        throw updatingResult.Exception;
                    }
                }

                break;
            case StatusOperation.Error:
                throw userFilters.Exception;
        }
    }

    /// <summary>
    /// Clears everything tied to appId before a replacement: link tables, relationships and
    /// restrictions go by ExecuteDeleteAsync, deleting in the database at once without the change
    /// tracker; user filters, application filters and the expressions the application references
    /// are then deleted through their services, by FilterId or ExpressionId rather than by the link
    /// record's own Id. The first failing service call throws and stops the remaining deletes.
    /// </summary>
    private async Task DeleteOldEntitiesAsync(int appId, CancellationToken cToken = default)
    {
        await _db.ApplicationGroups.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.FilterBookmarks.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ApplicationDataSets.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ApplicationDataSources.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ModelRelationshipsRaw.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ModelRelationshipsShadow.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.ModelRelationshipsShadowPreview.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();
        await _db.Restrictions.Where(x => x.ApplicationId == appId).ExecuteDeleteAsync();

        var userFilters = await _userFilterService.GetAllWhereAsync(new UserFiltersRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = appId
            }
        }, cToken);
        
        // As in UpdateApplicationIdAsync, a status other than Ok or Error skips deletion without
        // raising.
        switch (userFilters.Status)
        {
            case StatusOperation.Ok:
                foreach (var userFilter in userFilters.Result)
                {
                    var deletingResult = await _userFilterService.DeleteUserFiltersAsync(userFilter.FilterId, cToken);

                    if (deletingResult.Status == StatusOperation.Error)
                    {
                        throw deletingResult.Exception;
                    }
                }

                break;
            case StatusOperation.Error:
                throw userFilters.Exception;
        }

        var applicationFilters = await _applicationFilterService.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = appId
            }
        }, cToken);
        
        switch (applicationFilters.Status)
        {
            case StatusOperation.Ok:
                foreach (var applicationFilter in applicationFilters.Result)
                {
                    var deletingResult = await _applicationFilterService.DeleteApplicationFiltersAsync(applicationFilter.FilterId, cToken);

                    if (deletingResult.Status == StatusOperation.Error)
                    {
                        throw deletingResult.Exception;
                    }
                }

                break;
            case StatusOperation.Error:
                throw applicationFilters.Exception;
        }

        var expApps = await _expressionApplicationReferenceRepository.GetAllWhereAsync(new ExpressionApplicationReferenceRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = appId
            }
        }, cToken);

        // Deletes the referenced expressions themselves through the expression service, not only
        // the reference rows.
        foreach (var referenceModel in expApps)
        {
            var deleteExpressionResult = await _modifyExpressionService.DeleteExpressionAsync(referenceModel.ExpressionId, cToken);
            if (deleteExpressionResult.Status == StatusOperation.Error)
            {
                throw deleteExpressionResult.Exception;
            }
        }   
    }

    /// <summary>
    /// Starts a Created notification for each of the copy's dashboards and for the grid and free
    /// arrangements of the dashboard each one was copied from, matched by OriginalId. The queries
    /// are awaited one by one while the notification tasks run alongside them; all tasks are
    /// awaited together at the end, where any failure surfaces.
    /// </summary>
    private async Task ReplaceDashboardsInSharedResources(Application app)
    {
        var tasks = new List<Task>();

        foreach (var db in app.Dashboards)
        {
            tasks.Add(_resourceMediator.Notify(db, ChangeType.Created));

            var gridArrangements =
                await GetApplicationDataAsync<GridArrangement>(x => x.DashboardId == db.OriginalId);

            var freeArrangements =
                await GetApplicationDataAsync<FreeArrangement>(x => x.DashboardId == db.OriginalId);

            foreach (var ga in gridArrangements)
            {
                tasks.Add(_resourceMediator.Notify(ga, ChangeType.Created));
            }

            foreach (var fa in freeArrangements)
            {
                tasks.Add(_resourceMediator.Notify(fa, ChangeType.Created));
            }
        }

        await Task.WhenAll(tasks);
    }


    /// <summary>
    /// Only removes: every auto-saved entry for the copy's dashboards is marked for deletion,
    /// taking effect at the context's next SaveChangesAsync; an empty dashboard list removes
    /// nothing.
    /// </summary>
    private async Task ReplaceAutoSavesAsync(Application publishedApplication)
    {
        var dashboardIds = publishedApplication.Dashboards.Select(x => x.Id).ToList();

        var autoSaves = await _db.AutoSavedDashboardData.Where(x => dashboardIds.Contains(x.DashboardId)).ToListAsync();

        autoSaves.ForEach(DeleteAutoSave);
    }


    private void DeleteAutoSave(AutoSavedDashboardData autoSave)
    {
        _db.AutoSavedDashboardData.Remove(autoSave);
    }


    /// <summary>
    /// Runs the updated-date refresh for destId before moving anything, then hands the source
    /// application's calendar, if any, to destId and saves at once; that save also writes any
    /// changes staged on the context so far. Only the first matching calendar is moved.
    /// </summary>
    private async Task ReplaceCalendarAsync(int oldId, int destId)
    {
        await UpdateCalendarUpdatedDateAsync(destId);

        var calendar = await _db.Calendars.FirstOrDefaultAsync(x => x.ApplicationId == oldId);

        if (calendar != null)
        {
            calendar.ApplicationId = destId;
            await _db.SaveChangesAsync();
        }
    }


    /// <summary>
    /// Lists applications for the admin page one page at a time, sorted by access level and then
    /// group name. accessLevelFilter gives Owner the lowest rank (0) and NoAccess the highest (6).
    /// </summary>
    public async Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedAllApplicationsAsync(
        ApplicationPageRequest request,
        CancellationToken cancellationToken = default)
    {
        var accessLevelFilter = new OrderableBuilder<AdminPageApplicationDto>()
            .Add(AccessLevel.Owner, 0)
            .Add(AccessLevel.FullAccess, 1)
            .Add(AccessLevel.Manage, 2)
            .Add(AccessLevel.Write, 3)
            .Add(AccessLevel.Read, 4)
            .Add(AccessLevel.CustomAccess, 5)
            .Add(AccessLevel.NoAccess, 6);

        // Keys are lower-cased property names, so this key is "accesslevel" and the group key
        // below is "groupname".
        var orders = new KeyValuePair<string, SortPriority>(nameof(AdminPageApplicationDto.AccessLevel).ToLower(),
            SortPriority.firstKey);
        request.Orders ??= [orders];
        var groupOrders = new KeyValuePair<string, SortPriority>(nameof(AdminPageApplicationDto.GroupName).ToLower(),
            SortPriority.secondKey);
        // finalOrders is built from the two local pairs; their keys always differ, so it always
        // holds access level as first key and group name as second.
        var finalOrders = orders.Key == groupOrders.Key ? [orders] : new[] { orders, groupOrders };

        var cons = ApplicationConstructor(request.PageSize, request.PageNumber, request.Filters, finalOrders);

        var query = await _db.GetApplicationPageDtosQuery(cons, accessLevelFilter, cancellationToken);
        // The query is paged with the same page number and size that went into the constructor.
        var paged = await query.ToPagedCollectionAsync(request.PageNumber, request.PageSize, cancellationToken: cancellationToken);

        return OperationResult<PagedList<AdminPageApplicationDto>>.Success(paged);
    }


    /// <summary>
    /// Filters any entity set by predicate, optionally with one Include, and returns a tracked
    /// list, empty when nothing matches.
    /// </summary>
    private async
        Task<List<T>>
        GetApplicationDataAsync<T>(Expression<Func<T, bool>> predicate,
            Expression<Func<T, object>> include = null) where T : class
    {
        return include != null
            ? await _db.Set<T>().Where(predicate).Include(include).ToListAsync()
            : await _db.Set<T>().Where(predicate).ToListAsync();
    }

    /// <summary>
    /// Returns the unawaited query task for the first match, or null when none; callers await it.
    /// Include is applied before the predicate so the navigation is loaded on the returned entity.
    /// </summary>
    private Task<T> GetApplicationElementAsync<T>(Expression<Func<T, bool>> predicate,
        Expression<Func<T, object>> include = null) where T : class
    {
        return include != null
            ? _db.Set<T>().Include(include).FirstOrDefaultAsync(predicate)
            : _db.Set<T>().FirstOrDefaultAsync(predicate);
    }

    /// <summary>
    /// Passes every argument straight to _appImporter; no checks happen here, as with the two
    /// import methods below.
    /// </summary>
    public Task<IOperationResult> ImportApplicationsAsync(string ownerId, List<AppImportInfo> applications, ApplicationsExportViewModel applicationsExportView, bool needDataSourceExport, bool exportSecurityRules, string fileName, CancellationToken cToken)
    {
        return _appImporter.ImportApplicationsAsync(ownerId, applications, applicationsExportView, needDataSourceExport, exportSecurityRules, fileName, cToken);
    }

    public Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(string fileName, ApplicationsExportViewModel applicationsExportView, CancellationToken cToken)
    {
        return _appImporter.ImportPreviewAsync(fileName, applicationsExportView, cToken);
    }

    public Task<IOperationResult> ImportApplicationAsync(ApplicationImportRequestModel importModel, ApplicationsExportViewModel applicationsExportView, CancellationToken cToken = default)
    {
        return _appImporter.ImportApplicationAsync(importModel, applicationsExportView, cToken);
    }

    /// <summary>
    /// Loads a dataset by id and builds its import preview, choosing the source by the configured
    /// repository engine: the repository for ClickHouse, the EF context with Owner included
    /// otherwise. Path is the id as text, so 42 gives "42".
    /// </summary>
    public async Task<IOperationResult<DataSetPreviewResponseModel>>
        GetDataSetImportPreviewAsync(int dataSetId, CancellationToken cToken = default)
    {
        if (_config.REPOSITORIES_DATABASE_ENGINE == DatabaseEngine.ClickHouse)
        {
            var propertyFilter = new PropertyFilter<int>
            {
                Equal = dataSetId
            };

            var dataSetFilter = new DataSetRepositoryFilter()
            {
                Id = propertyFilter
            };

            var dataSets = await _dataSetRepository.GetAllWhereAsync(dataSetFilter, cToken);
            // Only the first result of the id filter is used.
            var dataSet = dataSets.Result.FirstOrDefault();

            if (dataSet == null)
            {
                return OperationResult<DataSetPreviewResponseModel>.Error(new DataSetNotFoundException());
            }
            else
            {
                // Exceptions from Preview are not caught in this branch and reach the caller.
                var preview = await Preview(dataSet);

                return OperationResult<DataSetPreviewResponseModel>.Success(new DataSetPreviewResponseModel
                {
                    DataSet = dataSet,
                    DataSetPreview = preview,
                    Path = dataSetId.ToString(),
                });
            }
        }
        else
        {
            var dataSet = await _db.DataSets
                .Include(p => p.Owner)
                .FirstOrDefaultAsync(p => p.Id == dataSetId, cToken);

            if (dataSet == null)
            {
                return OperationResult<DataSetPreviewResponseModel>.Error(new DataSetNotFoundException());
            }

            // Here any exception from Preview becomes a DataSetNotFoundException result, so a
            // dataset that exists but fails to preview reports the same error as a missing one.
            try
            {
                var preview = await Preview(dataSet);

                return OperationResult<DataSetPreviewResponseModel>.Success(new DataSetPreviewResponseModel()
                {
                    DataSet = dataSet,
                    DataSetPreview = preview,
                    Path = dataSetId.ToString(),
                });
            }
            catch (Exception ex)
            {
                return OperationResult<DataSetPreviewResponseModel>.Error(new DataSetNotFoundException());
            }
        }
    }

}
