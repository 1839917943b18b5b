/*
 * Builds dashboard items from view models and attaches them to dashboards. GetAsync reads a
 * dashboard's chart-like items and fills in missing titles from localized graph type names.
 * CreateDashboardItemInDashboardAsync checks create access and item size, then loads the dashboard
 * with its items. It runs the new view model through PrepareDashboardItemsSafeAsync, which wraps
 * PrepareDashboardItemsAsync, and saves the combined item list through DashboardService.
 * Preparation resolves formulas in each item's data configs, moves the first upload into image
 * storage, maps the view model to an entity and nests child items under filter items by key.
 */
using ZaldeTec.Database.Models.Enums;
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Services.DashboardServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.CloneExtensions;


namespace ZaldeTec.Services;

public sealed class DashboardItemsService
{
    private readonly IMapper _mapper;
    private readonly IFilesService _filesService;
    private readonly DashboardService _dashboardService;
    private readonly IDataConfigService _dataConfigService;
    private readonly ZaldeTecDatabaseContext _db;
    
    private readonly IApplicationDataContainer _applicationDataContainer;
    /// <summary>
    /// Strings are looked up by GraphType member name, so GetAsync can use them as default titles.
    /// </summary>
    private readonly IStringLocalizer<GraphType> _localizer;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public DashboardItemsService(
        ZaldeTecDatabaseContext db,
        IAdminAccessRelationshipsService accessService,
        DashboardService dashboardService,
        IDataConfigService dataConfigService,
        IFilesService filesService,
        IMapper mapper,
        ITraceEventsLogger<TraceEventsLog> traceLogger,
        IApplicationDataContainer applicationDataContainer,
        IStringLocalizer<GraphType> localizer)
    {
        _db = db;
        _accessService = accessService;
        _dashboardService = dashboardService;
        _dataConfigService = dataConfigService;
        _filesService = filesService;
        _mapper = mapper;
        _traceLogger = traceLogger;

        _applicationDataContainer = applicationDataContainer;
        _localizer = localizer;
    }

    public async Task<List<DashboardItem>> GetAsync(int dashboardId)
    {
        // Buttons, images and filters are left out; every other graph type on the dashboard is
        // returned.
        List<DashboardItem> items = await _db.DashboardItems.Where(x =>
                x.DashboardId == dashboardId && x.GraphType != GraphType.button && x.GraphType != GraphType.image && x.GraphType != GraphType.filter)
            .ToListAsync();

        // Only items without a stored title get one; the assignment changes the loaded entity in
        // memory and is not saved here.
        foreach (var item in items.Where(x => x.Title == null))
        {
            item.Title = _localizer[item.GraphType.ToString()];
        }
        return items;
    }

    public async Task<IOperationResult<DashboardItem>> CreateDashboardItemInDashboardAsync(DashboardItemViewModel dashboardItemViewModel, int inputDashboardId)
    {
        try
        {
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
            if (!isAccessible)
            {
                return OperationResult.AccessDenied<DashboardItem>();
            }

            // If either dimension is zero, the request is rejected before any database read.
            if (dashboardItemViewModel.Width == 0 || dashboardItemViewModel.Height == 0)
            {
                return OperationResult.Error<DashboardItem>(new ArgumentException("Height and width cannot be null"));
            }

            var currentDashboardFromDb = await _db.Dashboards.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == inputDashboardId);
            if (currentDashboardFromDb == null)
            {
                return OperationResult.NotFound<DashboardItem>(new ArgumentNullException("currentDashboardFromDb not found"), null);
            }

            // The update works on a copy; ApplicationId is set on the copy from the loaded entity,
            // and that id drives both the container initialization and formula preparation.
            var currentDashboard = currentDashboardFromDb.Clone();
            currentDashboard.ApplicationId = currentDashboardFromDb.ApplicationId;

            // Initialization comes before item preparation, so formulas are prepared after the
            // application's data container is set up for this application.
            await _applicationDataContainer.InitializeAsync(currentDashboard.ApplicationId);

            // With a single view model, success always yields exactly one item: a view model with
            // a ParentKey finds no parent in the empty key map and fails instead.
            IOperationResult<List<DashboardItem>> newDashboardItemsResult = PrepareDashboardItemsSafeAsync(new List<DashboardItemViewModel>()
            {
                dashboardItemViewModel,
            }, currentDashboard.ApplicationId, inputDashboardId);
            if (newDashboardItemsResult.Status != StatusOperation.Success)
            {
                return OperationResult.Error<DashboardItem>(newDashboardItemsResult.Exception);
            }
            // Both names refer to the same object, so the X and Y below end up on that one item,
            // taken from the view model's position.
            DashboardItem newDashboardItem = newDashboardItemsResult.Result[0];
            DashboardItem dashboardItem = newDashboardItemsResult.Result[0];
            
            int x = dashboardItemViewModel.X;
            int y = dashboardItemViewModel.Y;
            
            newDashboardItem.X = x;
            dashboardItem.Y = y;
            
            // The new item comes first in the list, followed by every item already on the
            // dashboard, and the whole list is sent to DashboardService.UpdateAsync.
            currentDashboard.Items = newDashboardItemsResult.Result.ToList();
            currentDashboard.Items.AddRange(currentDashboardFromDb.Items);

            IOperationResult<Models.Dashboard> updatedDashboardOperation = await _dashboardService.UpdateAsync(inputDashboardId, currentDashboard);
            if (updatedDashboardOperation.Status != StatusOperation.Success)
            {
                return OperationResult.Error<DashboardItem>(updatedDashboardOperation.Exception);
            }

            // The returned item is the same instance handed to the update.
            return OperationResult.Success(newDashboardItemsResult.Result.FirstOrDefault());
        }
        catch (Exception ex)
        {
            return OperationResult.Error<DashboardItem>(ex);
        }
    }

    public List<DashboardItem> PrepareDashboardItemsAsync(List<DashboardItemViewModel> items, int appId, int dashboardId, bool throwPrepareFormulasException = false)
    {
        using var logScope = _traceLogger.DeriveTraceEventsLogScope($"Preparing dashboard items");
        logScope.Log($"App id: '{appId}'");
        logScope.Log($"Dashboard id: '{dashboardId}'");

        var dashboardItems = new List<DashboardItem>();

        // OrderByDescending on a bool is stable and puts filters first while keeping the rest in
        // order, e.g. [chart, filterA, child of A] becomes [filterA, chart, child of A], so each
        // parent filter is in the key map before its children.
        if (items.Any(x => x.GraphTypeId == (int)GraphType.filter))
        {
            items = items.OrderByDescending(x => x.GraphTypeId == (int)GraphType.filter).ToList();
        }

        var dict = new Dictionary<string, DashboardItem>();

        foreach (var item in items)
        {
            // The three formula steps run in this order for every item; when
            // throwPrepareFormulasException is set, a failure propagates out of this method.
            _dataConfigService.PrepareFormulasInDataConfig(item.DataConfigs, item.DataConfigAdditional,
                appId, throwPrepareFormulasException, mergePropertiesFromMainDataConfig: true);

            _dataConfigService.PrepareFormulasInDataConfigAdditional(item.DataConfigAdditional,
                appId, throwPrepareFormulasException, mergeParentProperties: true);
            
            _dataConfigService.PrepareFormulasInFlatDataConfig(item, appId, throwPrepareFormulasException, mergePropertiesFromMainDataConfig: true);
            
            var uploads = item.DataConfigAdditional?.Uploads;
            // Only the first upload is moved to image storage.
            if (uploads != null && uploads.Count > 0)
                _filesService.MoveFileToImageStorage(item.DataConfigAdditional.Uploads[0]);

            var dashboardItem = _mapper.Map<DashboardItem>(item);

            // The DashboardId from the parameter replaces whatever the mapping produced.
            dashboardItem.DashboardId = dashboardId;

            if (!string.IsNullOrEmpty(item.ParentKey))
            {
                // A ParentKey with no earlier filter of that Key throws KeyNotFoundException;
                // child items go only into their parent's ChildItems, not into the returned list.
                var parent = dict[item.ParentKey];
                
                parent.ChildItems ??= new List<DashboardItem>();

                dict[item.ParentKey].ChildItems.Add(dashboardItem);
            }
            else
            {
                // Only top-level filters with a Key become parents; a duplicate Key makes
                // Dictionary.Add throw.
                if (item.GraphTypeId == (int)GraphType.filter && item.Key != null)
                {
                    dict.Add(item.Key, dashboardItem);
                }
                dashboardItems.Add(dashboardItem);
            }
        }

        return dashboardItems;
    }

    public IOperationResult<List<DashboardItem>> PrepareDashboardItemsSafeAsync(
        List<DashboardItemViewModel> items, int appId, int dashboardId)
    {
        try
        {
            // Formula errors are thrown here and caught below, so callers get an Error result
            // holding the exception rather than a thrown exception.
            var result = PrepareDashboardItemsAsync(items, appId, dashboardId, true);
            return OperationResult.Success(result);
        }
        catch (Exception exception)
        {
            return OperationResult.Error<List<DashboardItem>>(exception);
        }
    }
}
