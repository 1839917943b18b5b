/*
 * Adds one item to an existing dashboard, then saves the whole dashboard again. The method checks
 * access and the item's size, then loads the dashboard with its items and their view settings. It
 * reads a column count from the application's graph config and uses it to check the requested
 * position, or to find a free one. It prepares the new item, joins it with the views of the
 * existing items, passes everything to UpdateAsync, and returns the prepared new item.
 */
using ZaldeTec.Database.Models.Enums;
using AutoMapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.AccessManagement.Services;
using ZaldeTec.Containers;
using ZaldeTec.Core;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.User;
using ZaldeTec.Data.ZaldeTecContext;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Interfaces;
using ZaldeTec.Infrastructure.Localization;
using ZaldeTec.Infrastructure.Logger;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories;
using ZaldeTec.Repositories.Implementation.Clickhouse;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.RepositoryService.GroupsService;
using ZaldeTec.Services.RepositoryService.Helpers;
using ZaldeTec.ViewModels.Dashboard.Item;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ReferenceLineViewModel = ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService
{
    public async Task<IOperationResult<DashboardItemViewModelTyped>> AddDashboardItemOnDashboardAsync(
        int inputDashboardId,
        DashboardItemViewModelOld dashboardItemViewModel)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            return OperationResult.AccessDenied<DashboardItemViewModelTyped>();
        // A zero width or height is rejected before any database access.
        if (dashboardItemViewModel.LayoutViewModel.Width == 0 || dashboardItemViewModel.LayoutViewModel.Height == 0)
            return OperationResult.Error<DashboardItemViewModelTyped>(new ArgumentException(
                "Height and width cannot be null"));

        // The items are included because their ids drive the view-settings query, the coordinate
        // check looks at them, and they are copied into the dashboard that gets saved.
        var currentDashboardFromDb = await _db.Dashboards
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == inputDashboardId);

        if (currentDashboardFromDb is null)
            return OperationResult.NotFound<DashboardItemViewModelTyped>(
                new ArgumentNullException($"currentDashboardFromDb not found"));

        // These view settings of the existing items are used only when the requested position
        // fails and a free spot must be searched for.
        var viewSettingsResultGet = await _dashboardItemViewSettingsRepository
            .GetAllWhereAsync(new DashboardItemViewSettingsRepositoryFilter()
            {
                DashboardItemId = new PropertyFilter<int>()
                {
                    ContainsIn = currentDashboardFromDb.Items.Select(s => s.Id).ToArray()
                }
            });

        if (viewSettingsResultGet.Status == StatusOperation.Error)
            return OperationResult.Error<DashboardItemViewModelTyped>(viewSettingsResultGet.Exception);

        // 48 is the column count kept when the application or its count_columns setting is absent.
        var pageType = 48;
        var application = _db.Applications.FirstOrDefault(x => x.Id == currentDashboardFromDb.ApplicationId);

        // A null at any step short-circuits the remaining lookups, so pageType stays 48.
        var pageGrid = application?.FlatGraphConfigs?.RootElement.Get("page_grid");
        var common = pageGrid?.Get("common");
        var countColumns = common?.Get("count_columns");

        if (application != null && countColumns != null)
        {
            // "12" gives 12, but a value that is not an integer makes TryParse write 0 into
            // pageType, not 48.
            int.TryParse(countColumns.ToString(), out pageType);
        }

        // Checks the requested rectangle against the dashboard's existing items within pageType
        // columns.
        var coordinatesValidResult = DashboardItemsHelper.AreDashboardItemCoordinatesValid(
            dashboardItemViewModel.LayoutViewModel.Position.X,
            dashboardItemViewModel.LayoutViewModel.Position.Y,
            dashboardItemViewModel.LayoutViewModel.Width,
            dashboardItemViewModel.LayoutViewModel.Height,
            currentDashboardFromDb,
            pageType);

        // Starts as a success carrying the requested position and is replaced only if that
        // position fails the check.
        IOperationResult<(int, int)> validCoordinatesCheckResultOperation =
            OperationResult.Success((dashboardItemViewModel.LayoutViewModel.Position.X,
                dashboardItemViewModel.LayoutViewModel.Position.Y));

        if (!coordinatesValidResult.Result)
            validCoordinatesCheckResultOperation = DashboardItemsHelper.GetValidCoordinatesForDashboardItem(
                dashboardItemViewModel.LayoutViewModel.Width,
                dashboardItemViewModel.LayoutViewModel.Height,
                currentDashboardFromDb,
                viewSettingsResultGet.Result);

        // A failed search for a free position aborts the add before anything is prepared or saved.
        if (validCoordinatesCheckResultOperation.Status != StatusOperation.Done)
            return OperationResult.Error<DashboardItemViewModelTyped>(validCoordinatesCheckResultOperation.Exception);

        // The clone becomes the dashboard passed to UpdateAsync, with ApplicationId copied
        // explicitly.
        var newValidDashboard = currentDashboardFromDb.Clone();
        newValidDashboard.ApplicationId = currentDashboardFromDb.ApplicationId;

        // The application is loaded through the repository for its ExternalId and Id, which
        // preparation and container initialisation need.
        var application1 = await _appRepo.GetAppAsync(newValidDashboard.ApplicationId);

        // Only the new item is prepared, so index 0 of the result is that item.
        var result = await PrepareDashboardItemsSafeAsync(
            new List<DashboardItemViewModelTyped>()
            {
                _mapper.Map<DashboardItemViewModelTyped>(dashboardItemViewModel)
            },
            application1.ExternalId,
            inputDashboardId);

        var preparedDashboardResult = result;

        // The container is initialised before the preparation status is checked, so it runs even
        // when preparation failed.
        await _applicationDataContainer.InitializeAsync(application1.Id, CancellationToken.None);

        if (preparedDashboardResult.Status != StatusOperation.Done)
            return OperationResult.Error<DashboardItemViewModelTyped>(preparedDashboardResult.Exception);

        // The prepared item is given the position from the request.
        preparedDashboardResult.Result[0].LayoutViewModel.Position.X = dashboardItemViewModel.LayoutViewModel.Position.X;
        preparedDashboardResult.Result[0].LayoutViewModel.Position.Y = dashboardItemViewModel.LayoutViewModel.Position.Y;

        // The new item comes first in the entity list, followed by the existing items.
        newValidDashboard.Items = _mapper.Map<List<DashboardItem>>(preparedDashboardResult.Result.ToList());
        newValidDashboard.Items.AddRange(currentDashboardFromDb.Items);

        // dashboardItems is the same list as the prepared result, so the AddRange below also grows
        // that result, while index 0 stays the new item.
        List<DashboardItemViewModelTyped> dashboardItems = preparedDashboardResult.Result;

        var dashboardItemFromDb = await _dashboardItemRepository
            .GetAllWhereAsync(new DashboardItemRepositoryFilter()
            {
                DashboardId = new PropertyFilter<int>()
                {
                    Equal = inputDashboardId
                }
            });

        // Views are built for the existing items so that UpdateAsync receives the views of the new
        // and the existing items together.
        var viewResultOperation =
            await _dashboardItemRepositoryService.GetDashboardItemViewsAsync(dashboardItemFromDb.Result, null,
                inputDashboardId);

        dashboardItems.AddRange(viewResultOperation.Result);

        var result1 = await UpdateAsync(inputDashboardId, newValidDashboard, dashboardItems.ToArray());

        var updateResult = result1;

        if (updateResult.Status != StatusOperation.Done)
            return OperationResult.Error<DashboardItemViewModelTyped>(updateResult.Exception);

        // The first element is the newly prepared item, because the existing views were appended
        // after it.
        var data = preparedDashboardResult.Result.FirstOrDefault();

        return OperationResult.Success(data);
    }
}
