/*
 * Deletes dashboard items together with the rows that depend on them, and builds the full response
 * for opening a dashboard. A delete starts at one item, walks its whole subtree with a recursive
 * SQL query, orders the ids deepest first and removes each one's filters, sorts, fields,
 * custom-value expressions and finally the item row. A failed step inside that walk is thrown, so
 * callers that check result statuses only ever see success from the public delete. The response
 * builder loads the dashboard, its items, application and directory, checks access, resolves the
 * applied filters and their undo history, builds the item views, and adds favourite,
 * access-modifier and user-filter flags.
 */
using AutoMapper;
using Hangfire;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using ZaldeTec.Core;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.VariablesDTOs;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.RepositoryService.Filters;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Variable;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Formulas;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.Core.Extensions;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Resources;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization; 

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
    /// <summary>
    /// Returns true only when both the config value's properties and the item are measure-formula
    /// properties that agree on Id, IsSqlMode and, compared case-sensitively, Formula and Title;
    /// the pair's key is ignored, and a null or differently typed value on either side gives false.
    /// </summary>
    private static bool CheckMeasureFormulaLogicalMatch(KeyValuePair<string, TypeProperties> flatDataConfig, object item)
    {
        if (flatDataConfig.Value.Properties is not MeasureFormulaDataConfigItemProperties measureFormulaDataConfigItemProperties
            || item is not MeasureFormulaDataConfigItemProperties itemProperties)
        {
            return false;
        }

        return measureFormulaDataConfigItemProperties.Id == itemProperties.Id &&
               string.Equals(measureFormulaDataConfigItemProperties.Formula, itemProperties.Formula, StringComparison.Ordinal) &&
               measureFormulaDataConfigItemProperties.IsSqlMode == itemProperties.IsSqlMode &&
               string.Equals(measureFormulaDataConfigItemProperties.Title, itemProperties.Title, StringComparison.Ordinal);
    }

    /// <summary>
    /// Passes the filter straight to the item repository, with no access or visualization filtering
    /// added here.
    /// </summary>
    public Task<OperationResult<List<DashboardItemModelRepository>>> GetAllWhereAsync(
        DashboardItemRepositoryFilter repositoryFilter,
        CancellationToken cToken = default)
    {
        return _dashboardItemRepository.GetAllWhereAsync(repositoryFilter, cToken);
    }

    /// <summary>
    /// Any failure in the subtree deletion is thrown rather than returned, so this method returns
    /// Success whenever it returns at all.
    /// </summary>
    public async Task<IOperationResult> DeleteDashboardItemAsync(int dashboardItemId, CancellationToken cToken)
    {
        await DeleteSubtreeAsync(dashboardItemId, cToken);
        return OperationResult.Success();
    }

    /// <summary>
    /// Deletes the item and its descendants, deepest first, so no row is removed while a child
    /// still points at it. The first failed deletion is thrown; earlier deletions stay in place.
    /// </summary>
    private async Task DeleteSubtreeAsync(int dashboardItemId, CancellationToken cToken)
    {
        foreach (var subtreeItemId in await GetDashboardItemSubtreeIdsBottomUpAsync(dashboardItemId, cToken))
        {
            var result = await DeleteSingleDashboardItemAsync(subtreeItemId, cToken);
            if (result.Status == StatusOperation.Exception)
            {
                throw result.Exception;
            }
        }
    }

    /// <summary>
    /// Deletes one item's dependents before the item itself: filters, then sorts, then fields, then
    /// the expressions held by its custom value configs, and only then the item row. Sorts go
    /// before fields because a sort points at a field through DashboardItemField or TargetField. A
    /// filter, field or item failure stops the sequence and comes back as an Error result, leaving
    /// the earlier deletions done.
    /// </summary>
    private async Task<OperationResult> DeleteSingleDashboardItemAsync(int dashboardItemId, CancellationToken cToken)
    {
        OperationResult deleteFiltersResult = await _dashboardItemFilterService.DeleteRangeWhereAsync(dashboardItemId, cToken);
        if (deleteFiltersResult.Status == StatusOperation.Exception)
        {
            return OperationResult.Error(deleteFiltersResult.Exception);
        }

        await DeleteDashboardItemSortsAsync(dashboardItemId, cToken);

        OperationResult deleteFieldsResult = await _dashboardItemFieldService.DeleteRangeWhereAsync(dashboardItemId, cToken);
        if (deleteFieldsResult.Status == StatusOperation.Exception)
        {
            return OperationResult.Error(deleteFieldsResult.Exception);
        }

        // Collects the ids of expressions attached to this item's custom value configs, skipping
        // configs without an expression, so they can be removed by id in one call below.
        var customExpressionIds = _db.CustomValuesConfigs
            .Where(c => c.DashboardItemId == dashboardItemId && c.ExpressionId != null)
            .Select(c => c.Expression!.Id)
            .ToArray();

        await _modifyExpressionService.DeleteRangeWhereAsync(
            new ExpressionRepositoryFilter { ExpressionId = new PropertyFilter<int> { ContainsIn = customExpressionIds } },
            cToken);

        OperationResult deleteResult = await _dashboardItemRepository.DeleteByIdAsync(dashboardItemId, cToken);
        if (deleteResult.Status == StatusOperation.Exception)
        {
            return OperationResult.Error(deleteResult.Exception);
        }

        return OperationResult.Success();
    }

    private async Task DeleteDashboardItemSortsAsync(int dashboardItemId, CancellationToken cToken)
    {
        // Picks every sort whose own field belongs to this item, and also any sort whose target
        // field belongs to it, so no sort is left pointing at a field that is about to be deleted.
        int[] sortIds = await _db.DashboardItemSorts
            .Where(sort => sort.DashboardItemField.DashboardItemId == dashboardItemId ||
                           (sort.TargetField != null && sort.TargetField.DashboardItemId == dashboardItemId))
            .Select(sort => sort.Id)
            .ToArrayAsync(cToken);

        // With no matching sorts, the delete service is not called at all.
        if (sortIds.Length == 0)
        {
            return;
        }


        await _dashboardItemSortService.DeleteRangeByIdsAsync(sortIds, cToken);
    }


    /// <summary>
    /// Returns the item and all of its descendants, ordered so that children always come before
    /// their parents. For example, a root 10 with children 11 and 14, where 14 has a child 20,
    /// gives depths 0, 1, 1 and 2 and comes back as 20, 14, 11, 10.
    /// </summary>
    private async Task<IReadOnlyList<int>> GetDashboardItemSubtreeIdsBottomUpAsync(int dashboardItemId, CancellationToken cToken)
    {
        // Ids of zero or below cannot be stored rows, so they yield an empty list and the caller
        // deletes nothing.
        if (dashboardItemId <= 0)
        {
            return Array.Empty<int>();
        }

        // The recursive query starts from the requested row and repeatedly joins rows whose
        // ParentItemId is an id already found, then returns the full rows; the interpolated id is
        // sent as a query parameter, not spliced into the text. An id with no matching row gives
        // an empty result.
        var rows = await _db.DashboardItems.FromSqlInterpolated($"""
            WITH RECURSIVE tree AS (
                SELECT d."Id" AS id
                FROM "DashboardItems" d
                WHERE d."Id" = {dashboardItemId}
                UNION ALL
                SELECT d."Id"
                FROM "DashboardItems" d
                INNER JOIN tree t ON t.id = d."ParentItemId"
            )
            SELECT d.*
            FROM "DashboardItems" d
            INNER JOIN tree ON tree.id = d."Id"
        """).ToListAsync(cToken!);

        // Maps each fetched id to its parent, with a null parent stored as 0 so the walks below
        // can stop on it.
        var parentById = rows.ToDictionary(r => r.Id, r => r.ParentItemId ?? 0);
        // Climbs parent links as far as the fetched rows allow and returns the topmost id reached.
        // Every row of one subtree climbs to the same top, so this key mostly leaves the order to
        // the descending-id rule.
        int RootOrder(int id)
        {
            HashSet<int> visited = new();
            int current = id;
            while (parentById.TryGetValue(current, out var parent) && parent > 0)
            {
                // Stops the climb if an id comes up a second time, so a loop in the parent links
                // cannot make this run forever.
                if (!visited.Add(current))
                {
                    break;
                }

                current = parent;
            }

            return current;
        }

        // Counts parent steps upward until the parent is missing from the fetched rows or is 0. If
        // the requested item has a parent outside the subtree, every row gains one extra step,
        // which leaves the relative order unchanged.
        int Depth(int id)
        {
            HashSet<int> visited = new();
            int current = id;
            int result = 0;
            while (parentById.TryGetValue(current, out var parent) && parent > 0)
            {
                // Same loop guard as in RootOrder: a repeated id ends the count instead of
                // spinning.
                if (!visited.Add(current))
                {
                    break;
                }

                current = parent;
                result++;
            }

            return result;
        }

        // Deepest rows come first; among rows of equal depth the higher id is deleted first.
        return rows
            .Select(r => r.Id)
            .OrderByDescending(Depth)
            .ThenBy(RootOrder)
            .ThenByDescending(id => id)
            .ToArray();
    }

    /// <summary>
    /// Removes every item of the dashboard whose id is not in the given list, which holds the ids
    /// to keep. For example, with items 1, 2 and 3 and a list of [1, 3], only item 2 and its
    /// subtree are deleted. Because each deletion takes the whole subtree, a kept id that sits
    /// under a removed item is deleted along with it.
    /// </summary>
    private async Task<OperationResult<List<DashboardItemModelRepository>>> DeleteDashboardItemsAsync(
        List<int> dashboardItemsIds,
        int dashboardId,
        CancellationToken cToken)
    {
        List<DashboardItemModelRepository> result = new();

        OperationResult<List<DashboardItemModelRepository>> itemsResult = await _dashboardItemRepository.GetAllWhereAsync(new DashboardItemRepositoryFilter(default, default, default)
            {
                DashboardId = new PropertyFilter<int>
                {
                    Equal = dashboardId
                }
            },
            cToken);

        if (itemsResult.Status == StatusOperation.Exception)
        {
            return OperationResult.Error(itemsResult.Exception);
        }

        // When the repository returns no list, this sequence is null and the loop below runs over
        // an empty sequence, deleting nothing.
        IEnumerable<int>? itemsToDestroyIds = itemsResult.Result?.Select(s => s.Id).Except(dashboardItemsIds);
        foreach (var itemToDestroyId in itemsToDestroyIds ?? Enumerable.Empty<int>())
        {
            // An item already removed with an earlier subtree makes the recursive query find no
            // rows, so deleting it again removes nothing.
            IOperationResult destroyDashboardItemResult = await DeleteDashboardItemAsync(itemToDestroyId, cToken);

            if (destroyDashboardItemResult.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(destroyDashboardItemResult.Exception);
            }
        }

        return OperationResult.Success(result);
    }

    /// <summary>
    /// Treats Id 0 as a new item and creates it; any other id updates the stored item with that id.
    /// </summary>
    private Task<OperationResult<DashboardItemModelRepository>> UpdateDashboardItemAsync(
        DashboardItemModelRepository dashboardItem,
        CancellationToken cToken)
    {
        if (dashboardItem.Id != 0)
        {
            return _dashboardItemRepository.UpdateAsync(dashboardItem.Id, dashboardItem, cToken);
        }
        else
        {
            return _dashboardItemRepository.CreateAsync(dashboardItem, cToken);
        }
    }

    /// <summary>
    /// Builds the whole dashboard payload for the current user. Each repository failure returns an
    /// Error result at once, a missing dashboard returns NotFound, and a failed access check
    /// returns AccessDenied before any filters or item views are built.
    /// </summary>
    public async Task<OperationResult<DashboardResponse>> GetDashboardResponseAsync(
        int dashboardId,
        ClaimsPrincipal user,
        int? filterBookmarkId,
        string? filter,
        CancellationToken cToken = default)
    {
        // The trace scope is disposed when the method returns, so every exit path closes it.
        using var tScope = _traceLogger.DeriveTraceEventsLogScope(nameof(DashboardItemRepositoryService) + "." + nameof(GetDashboardResponseAsync));

        DashboardRepositoryModel? dashboard = null;

        OperationResult<DashboardRepositoryModel> getDashboardResult = await _dashboardRepository.GetByIdAsync(dashboardId, cToken);
        switch (getDashboardResult.Status)
        {
            case StatusOperation.Success:
                dashboard = getDashboardResult.Result!;
                break;
            case StatusOperation.NotFound:
                return OperationResult.NotFound();
            case StatusOperation.Exception:
                return OperationResult.Error(getDashboardResult.Exception!);
        }

        List<DashboardItemModelRepository> dashboardItems = new();

        DashboardItemRepositoryFilter dashboardItemRepositoryFilter = new DashboardItemRepositoryFilter(default, default, default)
        {
            DashboardId = new PropertyFilter<int>()
            {
                Equal = new Option<int>(dashboardId),
            }
        };

        // When JavaScript visualizations are turned off, items whose graph type is in the removal
        // list are excluded in the query itself, so they never reach the view-building step.
        if (_isJsVisualizationDisabled)
        {
            dashboardItemRepositoryFilter.GraphType = new PropertyFilter<GraphType>()
            {
                NotContainsIn = DashboardService.REMOVE_JS_ITEMS,
            };
        }

        OperationResult<List<DashboardItemModelRepository>> getAllDashboardItemsResult = await _dashboardItemRepository.GetAllWhereAsync(dashboardItemRepositoryFilter,
            cToken);
        switch (getAllDashboardItemsResult.Status)
        {
            case StatusOperation.Success:
                dashboardItems = getAllDashboardItemsResult.Result!;
                break;
            case StatusOperation.Exception:
                return OperationResult.Error(getAllDashboardItemsResult.Exception!);
        }

        ApplicationRepositoryModel? application = null;

        OperationResult<ApplicationRepositoryModel> getApplicationResult = await _applicationRepository.GetByIdAsync(dashboard.ApplicationId, cToken);
        switch (getApplicationResult.Status)
        {
            case StatusOperation.Success:
                application = getApplicationResult.Result!;
                break;
            case StatusOperation.Exception:
                return OperationResult.Error(getApplicationResult.Exception!);
        }

        // A DirectoryId of 0 means no directory can be loaded for the user access check, so the
        // request ends here with an error.
        if (application.DirectoryId == 0)
        {
            return OperationResult.Error(new ArgumentNullException("Application and Directory properties must be terminated in Dashboard instance to use IsAccessibleToUser"));
        }

        DirectoryRepositoryModel? directory = null;
        OperationResult<DirectoryRepositoryModel> getDirectoryResult = await _directoryRepository.GetByIdAsync(application.DirectoryId, cToken);
        switch (getDirectoryResult.Status)
        {
            case StatusOperation.Success:
                directory = getDirectoryResult.Result!;
                break;
            case StatusOperation.Exception:
                return OperationResult.Error(getDirectoryResult.Exception!);
        }

        string userId = await _usersService!.GetCurrentUserIdAsync(cToken);
        // The user must pass this check on the dashboard and its directory and also the facade's
        // Read checks on both the dashboard and its application below; failing any one returns
        // AccessDenied.
        if (IsAccessibleToUser(dashboard, directory, userId, _traceLogger) == false)
        {
            return OperationResult.AccessDenied<DashboardResponse>();
        }

        bool dashboardAccessible = await _accessCheckerFacade.CheckAsync<ZaldeTec.Database.Entities.Dashboard, int>
            (
                resourceId: dashboard.Id,
                accessOperation: AllowOperationType.Read,
                cToken: cToken
            );

        bool applicationParentAccessibles = await _accessCheckerFacade.CheckAsync<ZaldeTec.Database.Entities.Application, int>
            (
                resourceId: application.Id,
                accessOperation: AllowOperationType.Read,
                cToken: cToken
            );

        if (dashboardAccessible == false || applicationParentAccessibles == false)
        {
            return OperationResult.AccessDenied<DashboardResponse>();
        }

        List<List<DataConfigItem>>? appliedFilters = null;

        // A filter string from the URL takes priority; otherwise filters come from the bookmark,
        // where a missing bookmark id is passed as 0.
        if (filter != null)
        {
            appliedFilters = await _urlFilterService.GetAppliedFilters(dashboard.ApplicationId, filter);
        }
        else
        {
            OperationResult<List<List<DataConfigItem>>> getAppliedFiltersResult = await _filterService.GetAppliedFiltersAsync(
                applicationId: dashboard.ApplicationId,
                filterBookmarkId: filterBookmarkId ?? 0,
                userId: userId, 
                user: user,
                cToken: cToken);

            switch (getAppliedFiltersResult.Status)
            {
                case StatusOperation.Success:
                    appliedFilters = getAppliedFiltersResult.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(getAppliedFiltersResult.Exception!);
            }
        }

        // A null filter result becomes an empty list, so the history calls below always get a
        // list.
        var filterUI = appliedFilters ?? new();

        History<List<List<DataConfigItem>>> AppliedUserFilterHistory;

        // An explicit URL filter or a bookmark id above zero writes a new entry to the user's
        // filter history; otherwise the stored history is read, with the resolved filters used as
        // its starting state.
        if (filter != null || (filterBookmarkId != null && filterBookmarkId > 0))
        {
            AppliedUserFilterHistory = await _userFilterHistoryService.UpdateUserFilterHistoryAsync(
                   userId: userId,
                   appId: dashboard.ApplicationId,
                   userFilters: filterUI,
                   cToken: cToken!);
        }
        else
        {
            AppliedUserFilterHistory = await _userFilterHistoryService.GetUserFilterHistoryAsync(
                  userId: userId,
                  appId: dashboard.ApplicationId,
                  initialState: filterUI,
                  cToken: cToken!);
        }

        var tileLayerUrlSettings = _settingsService.GetSettingsByGroup<CartographySettings>();
        var variableOverrides = await _variablesService.GetVariableOverridesAsync(dashboard.ApplicationId, userId, cToken);

        List<DashboardItemViewModelTyped>? dashboardItemsOutputViews = null;
        // The application data container is initialized for this application before the item views
        // are built from the loaded items.
        await _applicationDataContainer.InitializeAsync(dashboard.ApplicationId, cToken);
        OperationResult<List<DashboardItemViewModelTyped>> getDashboardItemResponsesResult = await GetDashboardItemViewsAsync(dashboardItems, userId, dashboardId, cToken!);
        switch (getDashboardItemResponsesResult.Status)
        {
            case StatusOperation.Success:
                dashboardItemsOutputViews = getDashboardItemResponsesResult.Result;
                break;
            case StatusOperation.Exception:
                return OperationResult.Error(getDashboardItemResponsesResult.Exception!);
        }
        var applicationViewSettings = await _applicationViewSettingsService.GetByApplicationIdAsync(
                applicationId: dashboard.ApplicationId,
                cToken: cToken!);

        DashboardViewModel dashboardViewModel = await _commonConverter.ConvertToDashboardViewModelAsync(
            source: dashboard!,
            cToken: cToken!);


        // Items are ordered by id, a missing flat graph config becomes an empty JSON object, and
        // the undo and redo flags come from the filter history resolved above.
        DashboardResponse dashboardResponse = new DashboardResponse
        {
            Dashboard = dashboardViewModel,
            Items = dashboardItemsOutputViews?.ToArray().OrderBy(o => o.Id).ToList() ?? new(),
            TileLayerUrl = tileLayerUrlSettings.TileLayerUrl.Value,
            AppliedFilters = AppliedUserFilterHistory.CurrentState ?? new(),
            ApplicationFlatGraphConfigs = application.FlatGraphConfigs ?? JsonDocument.Parse("{}"),
            HasAutosavedData = await _autoSavedDashboardDataService.GetAsync(dashboardId) is not null,
            VariableOverrides = _mapper.Map<List<VariableOverrideResponse>>(variableOverrides),
            SelectedThemeId = applicationViewSettings.SelectedThemeId,
            IsJsVisualizationDisabled = _isJsVisualizationDisabled,
            HasFilterUndo = AppliedUserFilterHistory.CanUndo,
            HasFilterRedo = AppliedUserFilterHistory.CanRedo
        };
        // The dashboard counts as a favourite when at least one favourite record exists for this
        // dashboard and user.
        OperationResult<List<FavouriteDashboardsRepositoryModel>> getFavouriteDashboardsResult = await _favouriteDashboardsRepository.GetAllWhereAsync(new FavouriteDashboardsRepositoryFilter
        {
            DashboardId = new PropertyFilter<int> { Equal = dashboardId },
            UserId = new PropertyFilter<string> { Equal = userId }
        }, cToken);

        switch (getFavouriteDashboardsResult.Status)
        {
            case StatusOperation.Success:
                dashboardResponse.Dashboard.IsFavorite = getFavouriteDashboardsResult.Result!.Any();
                break;
            case StatusOperation.Exception:
                return OperationResult.Error(getFavouriteDashboardsResult.Exception!);
        }

        // The "formula" child gets "C" only when the directory is personal, owned by this user and
        // not locked; in every other case it is an empty string.
        dashboardResponse.Dashboard.AccessModifiers = new()
        {
            Self = await _accessCheckerFacade.GetAccessOperationsStringAsync<ZaldeTec.Database.Entities.Dashboard, int>(dashboard.Id, cToken),
            Children = new()
            {
                { "formula",  directory.DirectoryType ==  DirectoryType.Personal && directory.OwnerId == userId && directory.Locked == false ? "C" : string.Empty},
            },
        };

        List<UserFiltersRepositoryModel> getUserFiltersResult = await _userFiltersRepository.GetAllWhereAsync(new UserFiltersRepositoryFilter()
        {
            ApplicationId = new PropertyFilter<int> { Equal = dashboard.ApplicationId },
            UserId = new PropertyFilter<string> { Equal = userId },
        }, cToken);

        // HasUserFilters is true when the user has at least one saved filter for this application;
        // the response is returned as a successful result.
        dashboardResponse.HasUserFilters = getUserFiltersResult.Count > 0;
        return dashboardResponse;
    }
}
