/*
 * Reads, deletes and saves the items of a dashboard, and builds the full response that a client
 * needs to show one dashboard. DeleteDashboardItemsAsync brings the stored items of a dashboard in
 * line with a list of ids to keep, calling DeleteDashboardItemAsync for each extra item, and
 * UpdateDashboardItemAsync chooses between update and create. GetDashboardResponseAsync runs a
 * fixed chain: dashboard, its items, application, directory, access checks, applied filters, item
 * views and then per-user flags. Each step returns at once on a repository Error, so nothing after
 * a failed step runs.
 */
using AutoMapper;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Models.DbTypes;
using ZaldeTec.Repositories;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Directory;
using ZaldeTec.Repositories.Implementation.Users;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Services.ServiceModel;
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using ZaldeTec.Core.Pagination;
using ZaldeTec.Extensions;
using ZaldeTec.Models.Enums;
using Microsoft.AspNetCore.WebUtilities;
using ZaldeTec.Services.Pipelines;
using ZaldeTec.Services.Pipelines.Interfaces;
using ZaldeTec.Services.Interfaces.Dashboard;
using ZaldeTec.DbContextInterface;
using ZaldeTec.DTOs.ExportDTOs;
using ZaldeTec.DTOs.VariablesDTOs;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Variable;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.DataSources;
using ZaldeTec.DTOs;
using ZaldeTec.Models.Serialization;
using ZaldeTec.Core;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Filters;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.Query.Exceptions;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.Core.Interfaces.Services;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
	public Task<OperationResult<List<DashboardItemModelRepository>>> GetAllWhereAsync(DashboardItemRepositoryFilter repositoryFilter, CancellationToken cToken = default) =>
		_dashboardItemRepository.GetAllWhereAsync(repositoryFilter, cToken);

	/// <summary>
	/// Only an Error status from the repository is passed on; every other status, NotFound
	/// included, is reported as Success, so deleting an id that no longer exists does not fail.
	/// </summary>
	public async Task<IOperationResult> DeleteDashboardItemAsync(int dashboardItemId, CancellationToken cToken)
	{

		var repositoryResult = await _dashboardItemRepository.DeleteAsync(dashboardItemId, cToken);

		if (repositoryResult.Status == StatusOperation.Error)
			return OperationResult.Error(repositoryResult.Exception);

		return OperationResult.Success();
	}

	/// <summary>
	/// Deletes stored items of the dashboard whose ids are missing from dashboardItemsIds; items in
	/// the list are kept and not changed here.
	/// </summary>
	private async Task<OperationResult<List<DashboardItemModelRepository>>> DeleteDashboardItemsAsync(
		List<int> dashboardItemsIds,
		int dashboardId,
		CancellationToken cToken)
	{

		var result = new List<DashboardItemModelRepository>();

		var dashboardItems = await _dashboardItemRepository.GetAllWhereAsync(new DashboardItemRepositoryFilter
		{
			DashboardId = new PropertyFilter<int> { Equal = dashboardId }
		}, cToken);

		if (dashboardItems.Status == StatusOperation.Error)
			return OperationResult.Error(dashboardItems.Exception);

		// Set difference of stored ids minus the ids to keep, with duplicates removed; for
		// example, stored ids 1, 2 and 3 with a keep list of 2 and 3 leave only 1 to delete. A
		// null Result makes this null, so nothing is deleted.
		var removedReportIds = dashboardItems.Result?.Select(s => s.Id)
			.Except(dashboardItemsIds);

		if (removedReportIds != null)
		{
			// Stops at the first failed delete; items deleted before that point are not restored
			// by this method.
			foreach (var itemId in removedReportIds)
			{
				var deleteResult = await DeleteDashboardItemAsync(itemId, cToken);

				if (deleteResult.Status == StatusOperation.Error)
					return OperationResult.Error(deleteResult.Exception);
			}
		}

		return OperationResult.Success(result);
	}

	private Task<OperationResult<DashboardItemModelRepository>> UpdateDashboardItemAsync(
		DashboardItemModelRepository dashboardItem,
		CancellationToken cToken)
	{
		// An Id of 0 marks an item not yet stored, so it is created; any other Id updates the
		// existing row with that id.
		return dashboardItem.Id != 0 ?
			_dashboardItemRepository.UpdateAsync(dashboardItem.Id, dashboardItem, cToken) :
			_dashboardItemRepository.CreateAsync(dashboardItem, cToken);
	}

	/// <summary>
	/// When filter is given it takes precedence and filterBookmark is ignored; otherwise the
	/// bookmark is used, with null passed on as 0.
	/// </summary>
	public async Task<OperationResult<DashboardResponse>> GetDashboardResponseAsync(int dashboardId, ClaimsPrincipal user, int? filterBookmark, string? filter, CancellationToken cToken = default)
	{
		DashboardRepositoryModel dashboard = null!;
		var getDashboardResult = await _dashboardRepository.GetByIdAsync(dashboardId, cToken);

		switch (getDashboardResult.Status)
		{
			case StatusOperation.Success:
				dashboard = getDashboardResult.Result!;
				break;
			case StatusOperation.NotFound:
				return OperationResult.NotFound();
			case StatusOperation.Error:
				return OperationResult.Error(getDashboardResult.Exception);
		}

		var dashboardItems = new List<DashboardItemModelRepository>();
		var repositoryFilter = new DashboardItemRepositoryFilter
		{
			DashboardId = new PropertyFilter<int> { Equal = dashboardId }
		};

		// With JS visualization off, items whose graph type is in DashboardService.REMOVE_JS_ITEMS
		// are left out at query time, so they never reach the item views or the response.
		if (_isJsVisualizationDisabled) 
		{
			repositoryFilter.GraphType = new PropertyFilter<GraphType> { NotContainsIn = DashboardService.REMOVE_JS_ITEMS };
		}

		var dasboardItemsGetResult = await _dashboardItemRepository.GetAllWhereAsync(repositoryFilter, cToken);

		// Only Error stops here; any other non-success status keeps the empty list, and the
		// dashboard is returned without items.
		switch (dasboardItemsGetResult.Status)
		{
			case StatusOperation.Success:
				dashboardItems = dasboardItemsGetResult.Result!;
				break;
			case StatusOperation.Error:
				return OperationResult.Error(dasboardItemsGetResult.Exception);
		}

		ApplicationRepositoryModel application = null!;
		var applicationResult = await _applicationRepository.GetByIdAsync(dashboard.ApplicationId, cToken);

		switch (applicationResult.Status)
		{
			case StatusOperation.Success:
				application = applicationResult.Result!;
				break;
			case StatusOperation.Error:
				return OperationResult.Error(applicationResult.Exception);
		}

		// The directory is needed for the ownership check below, so an application with no
		// directory id cannot be checked and is reported as an error.
		if (application.DirectoryId == 0)
			return OperationResult.Error(new ArgumentNullException("Application and Directory properties must be terminated in Dashboard instance to use IsAccessibleToUser"));

		DirectoryRepositoryModel directory = null!;
		var directoryResult = await _directoryRepository.GetByIdAsync(application.DirectoryId, cToken);

		switch (directoryResult.Status)
		{
			case StatusOperation.Success:
				directory = directoryResult.Result!;
				break;
			case StatusOperation.Error:
				return OperationResult.Error(directoryResult.Exception);
		}

		var userId = await _usersService.GetCurrentUserIdAsync(cToken);

		// Three separate checks must all pass: IsAccessibleToUser on the dashboard and directory,
		// then Read permission on the dashboard resource and on the application resource.
		if (!IsAccessibleToUser(dashboard, directory, userId))
		{
			return OperationResult.AccessDenied<DashboardResponse>();
		}

		var dashboardAccessible = await _resourceService.IsResourceAccessible(user, ResourceType.Dashboard,
			dashboard.Id.ToString(), ZaldeTecOperations.Read, false, cToken);

		var applicationAccessible = await _resourceService.IsResourceAccessible(user, ResourceType.Application,
			application.Id.ToString(), ZaldeTecOperations.Read, false, cToken);

		if (!dashboardAccessible || !applicationAccessible)
		{
			return OperationResult.AccessDenied<DashboardResponse>();
		}

		List<List<DataConfigItem>>? appliedFilters = null;

		if (filter is not null)
		{
			// A filter string is turned into filters for the application without a status check,
			// unlike the bookmark path below.
			appliedFilters = await _urlFilterService.GetAppliedFilters(dashboard.ApplicationId, filter);
		}
		else
		{
			var appliedFiltersGetResult = await _filterService.GetAppliedFiltersAsync(dashboard.ApplicationId, filterBookmark ?? 0, userId, user, cToken);

			switch (appliedFiltersGetResult.Status)
			{
				case StatusOperation.Success:
					// Bookmark filters come back in another form and are mapped to the same nested
					// DataConfigItem list that the filter-string path yields.
					appliedFilters = appliedFiltersGetResult.Result!.MapToDataFilterDataConfigItem();
					break;
				case StatusOperation.Error:
					return OperationResult.Error(appliedFiltersGetResult.Exception);
			}
		}

		var tileLayerUrlSettings = _settingsService.GetSettingsByGroup<CartographySettings>();
		var variableOverrides = await _variablesService.GetVariableOverridesAsync(dashboard.ApplicationId, userId, cToken);
		List<DashboardItemViewModelTyped> dashboardItemsOutputViews = null!;
		// Views are built from the filtered item list, so items dropped by the JS filter above are
		// absent here as well.
		var dashboardItemViewsResult = await GetDashboardItemViewsAsync(dashboardItems, userId, dashboardId, cToken);

		switch (dashboardItemViewsResult.Status)
		{
			case StatusOperation.Success:
				dashboardItemsOutputViews = dashboardItemViewsResult.Result!;
				break;
			case StatusOperation.Error:
				return OperationResult.Error(dashboardItemViewsResult.Exception);
		}

		var applicationViewSettings = await _applicationViewSettingsService.GetByApplicationIdAsync(dashboard.ApplicationId, cToken);

		var dashboardViewModel = await _commonMapper.MapToDashboardViewModelAsync(dashboard, cToken);

		var dashboardResponse = new DashboardResponse
		{
			Dashboard = dashboardViewModel,
			Items = dashboardItemsOutputViews?.OrderBy(o => o.Id).ToArray().ToList() ?? [],
			TileLayerUrl = tileLayerUrlSettings.TileLayerUrl.Value,
			AppliedFilters = appliedFilters ?? new List<List<DataConfigItem>>(),
			ApplicationFlatGraphConfigs = application.FlatGraphConfigs ?? JsonDocument.Parse("{}"),
			HasAutosavedData = await _autoSavedDashboardDataService.GetAsync(dashboardId) is not null,
			VariableOverrides = _mapper.Map<List<VariableOverrideResponse>>(variableOverrides),
			SelectedThemeId = applicationViewSettings.SelectedThemeId,
			IsJsVisualizationDisabled = _isJsVisualizationDisabled,
		};

		var isFavorite = await _favouriteDashboardsRepository.GetAllWhereAsync(new FavouriteDashboardsRepositoryFilter()
		{
			DashboardId = new PropertyFilter<int>() { Equal = dashboardId },
			UserId = new PropertyFilter<string>() { Equal = userId }
		}, cToken);


		switch (isFavorite.Status)
		{
			case StatusOperation.Success:
				// The dashboard counts as a favourite when at least one record matches this
				// dashboard and user.
				dashboardResponse.Dashboard.IsFavorite = isFavorite.Result!.Any();
				break;
			case StatusOperation.Error:
				return OperationResult.Error(isFavorite.Exception);
		}



		// The permissions for the dashboard itself come from the resource service, while the
		// "formula" child entry is worked out here from the directory.
		dashboardResponse.Dashboard.AccessModifiers = new ResourceModifierViewModel
		{
			Self = await _resourceService.GetAccessOperationsResourceById(user, ResourceType.Dashboard, dashboard.Id.ToString(), cToken),
			Children = new Dictionary<string, string>
			{
				{
					"formula",
					directory.DirectoryType == DirectoryType.Personal && directory.OwnerId == userId &&
					!directory.Locked
						? "C"
						: string.Empty
				}
			}
		};

		var userFiltersResult = await _userFiltersRepository.GetAllWhereAsync(new UserFiltersRepositoryFilter()
		{
			ApplicationId = new PropertyFilter<int>() { Equal = dashboard.ApplicationId },
			UserId = new PropertyFilter<string>() { Equal = userId }
		}, cToken);

		switch (userFiltersResult.Status)
		{
			case StatusOperation.Success:
				dashboardResponse.HasUserFilters = userFiltersResult.Result.Count > 0;
				break;
			// NotFound is read as the user having no saved filters and is not treated as a
			// failure.
			case StatusOperation.NotFound:
				dashboardResponse.HasUserFilters = false;
				break;
			case StatusOperation.Error:
				return OperationResult.Error(userFiltersResult.Exception);
		}

		// The undo and redo flags come from the user's filter history for this application, so the
		// client can enable or disable those actions.
		var userFilterHistory = await _userFilterHistoryService.GetUserFilterHistoryAsync(userId, dashboard.ApplicationId, cToken);
		dashboardResponse.HasFilterUndo = userFilterHistory.CanUndo;
		dashboardResponse.HasFilterRedo = userFilterHistory.CanRedo;
		
		// The response object is returned directly and becomes the result of the operation through
		// conversion.
		return dashboardResponse;
	}
}
