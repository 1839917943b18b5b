/*
 * Handles dashboard persistence and access-filtered reads over the EF Core context: it lists a
 * user's viewable favourites, creates, updates and duplicates dashboards with their item trees,
 * records visits, guards item creation, and prepares items before saving. Create, update and
 * duplicate all map item view models to DashboardItem entities and pass the dashboard through
 * _dataConfigService before saving. Create and update also keep a DashboardApplicationLink row in
 * step with whether any incoming item is a dynamic block. Stripping JS items depends on the
 * IsJsVisualizationDisabled setting, which the constructor copies once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using ZaldeTec.Mediators.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.DataConfigsAdditional.FormatSettings;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.ViewModels.Access;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.UserFilters;
using ZaldeTec.ViewModels.Users;

using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Models.OtherComponents.Import;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Models.Interfaces.ApplicationModifiedInfo;
using System.Text.Json;
using ZaldeTec.Core.Constants.Applications.Reference;
using ZaldeTec.Core.Services.Interfaces.GIS;
using ZaldeTec.Core.Services.Interfaces.GIS.Models;
using ZaldeTec.Services.Interfaces.Resources;
using ZaldeTec.Services.Interfaces.UserSessionOptionsService;
using static ZaldeTec.Services.Caching.CachingService;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService
{
	/// <summary>
	/// Graph types that RemoveJsItemsIfDisable passes as the params array to
	/// RecursivelyRemoveItemsByType when JS visualization is disabled.
	/// </summary>
	public static readonly GraphType[] REMOVE_JS_ITEMS = [GraphType.js, GraphType.jsTable];

	private readonly ZaldeTecDatabaseContext      _db;
	private readonly IResourceService          _resourceService;
	private readonly IUsersService             _usersService;
	private readonly IAuditService             _auditService;
	private readonly ILogger<DashboardService> _logger;
	private readonly IStringLocalizer<Models.Dashboard>                    _localizer;
	private readonly IStringLocalizer<SharedResource>          _localizerShared;
	private readonly IMapper                                   _mapper;
	private readonly IAutoSavedDashboardDataService            _autoSavedDashboardDataService;
	private readonly IUserFilterService                        _userFilterService;
	private readonly IResourceMediator                         _resourceMediator;
	private readonly IAccessCheckerFacade                      _accessCheckerFacade;
	private readonly DashboardItemRepositoryService            _dashboardItemRepositoryService;
	private readonly IDataConfigService                        _dataConfigService;
	private readonly IFilesService                             _filesService;
	private readonly IAdminAccessRelationshipsService          _accessService;
	private readonly IDashboardItemViewSettingsRepository      _dashboardItemViewSettingsRepository;
	private readonly IDashboardItemRepository                  _dashboardItemRepository;
	private readonly ITraceEventsLogger<TraceEventsLog>        _traceLogger;
	/// <summary>
	/// Copied from AppSettings at construction, so this instance keeps the value it saw then.
	/// </summary>
	private readonly bool                                      _isJsVisualizationDisabled;
	private readonly IApplicationDataContainer                 _applicationDataContainer;
	private readonly IUsersActiveTabsService                   _usersActiveTabsService;
	private readonly IApplicationRepository                    _appRepo;
	private readonly IApplicationModifiedInfoService           _appModifiedInfoService;
	private readonly IConditionalFormatService                 _conditionalFormatService;
	private readonly IConditionalDisplayService                _conditionalDisplayService;
	private readonly IReferenceLineService                     _referenceLineService;


	/// <summary>
	/// Every dependency is stored as-is except appSettings, from which only the JS-visualization
	/// flag is kept.
	/// </summary>
	public DashboardService
		(ZaldeTecDatabaseContext                     db,
	     IResourceService                         resourceService,
	     IUsersService                            usersService,
	     IAuditService                            auditService,
	     ILogger<DashboardService>                logger,
	     IStringLocalizer<Models.Dashboard>       localizer,
	     IStringLocalizer<SharedResource> localizerShared,
	     IMapper                                  mapper,
	     IAutoSavedDashboardDataService           autoSavedDashboardDataService,
	     IUserFilterService                       userFilterService,
	     IResourceMediator                        resourceMediator,
	     IAccessCheckerFacade                     accessCheckerFacade,
	     IOptions<AppSettings>                    appSettings,
	     DashboardItemRepositoryService           dashboardItemRepositoryService,
	     IDataConfigService                       dataConfigService,
	     IFilesService                            filesService,
	     IAdminAccessRelationshipsService         accessService,
	     IDashboardItemViewSettingsRepository     dashboardItemViewSettingsRepository,
	     IDashboardItemRepository                 dashboardItemRepository,
	     ITraceEventsLogger<TraceEventsLog>       traceLogger,
	     IApplicationDataContainer                applicationDataContainer,
	     IUsersActiveTabsService                  usersActiveTabsService,
	     IApplicationRepository                   appRepo,
	     IApplicationModifiedInfoService          appModifiedInfoService,
	     IConditionalFormatService                conditionalFormatService,
	     IConditionalDisplayService               conditionalDisplayService,
	     IReferenceLineService                    referenceLineService)
	{
		_db                                  = db;
		_resourceService                     = resourceService;
		_usersService                        = usersService;
		_auditService                        = auditService;
		_logger                              = logger;
		_localizer                           = localizer;
		_localizerShared                     = localizerShared;
		_mapper                              = mapper;
		_autoSavedDashboardDataService       = autoSavedDashboardDataService;
		_userFilterService                   = userFilterService;
		_resourceMediator                    = resourceMediator;
		_accessCheckerFacade                 = accessCheckerFacade;
		_dashboardItemRepositoryService      = dashboardItemRepositoryService;
		_dataConfigService                   = dataConfigService;
		_filesService                        = filesService;
		_accessService                       = accessService;
		_dashboardItemViewSettingsRepository = dashboardItemViewSettingsRepository;
		_dashboardItemRepository             = dashboardItemRepository;
		_traceLogger                         = traceLogger;
		_applicationDataContainer            = applicationDataContainer;
		_usersActiveTabsService              = usersActiveTabsService;
		_isJsVisualizationDisabled           = appSettings.Value.IsJsVisualizationDisabled;
		_appRepo                             = appRepo;
		_appModifiedInfoService              = appModifiedInfoService;
		_conditionalFormatService            = conditionalFormatService;
		_conditionalDisplayService           = conditionalDisplayService;
		_referenceLineService                = referenceLineService;
	}

	/// <summary>
	/// A favourite is returned only if its dashboard and its dashboard's application both appear in
	/// the user's accessible sets and the per-dashboard access map grants View. The first two
	/// filters are composed as IQueryable subqueries and run when the list is enumerated; the View
	/// check runs in memory.
	/// </summary>
	public async Task<IOperationResult<List<FavouriteDashboard>>>
		GetFavouriteDashboards(ClaimsPrincipal user)
	{
		// The NameIdentifier claim is assumed present; the null-forgiving operator suppresses the
		// warning without checking.
		string userId = user.FindFirstValue(ClaimTypes.NameIdentifier)!;

		IQueryable<Models.Dashboard> accessibleDashboards =
			(await _accessCheckerFacade.GetAccessForCurrentUserAsync(user, AccessCheckerOptions.Empty))
			.Set<Models.Dashboard>();

		IQueryable<Models.Application> accessibleApplications =
			(await _accessCheckerFacade.GetAccessForCurrentUserAsync(user, AccessCheckerOptions.Empty))
			.Set<Models.Application>();

		IQueryable<FavouriteDashboard> userFavouriteDashboards =
			_db.UsersFavoriteDashboards
				.Where(favouriteDashboard => favouriteDashboard.UserId == userId)
				.Where(favouriteDashboard => accessibleDashboards.Any(dash => dash.Id == favouriteDashboard.DashboardId))
				.Where(favouriteDashboard =>
					accessibleApplications.Any(app => app.Id == favouriteDashboard.Dashboard.ApplicationId));

		// Access is computed for every favourite that passed the query filters, ignoring the HTTP
		// context and used-tab settings, and is keyed by the dashboard entity.
		Dictionary<Models.Dashboard, string> operationsDictionary =
			(await _accessCheckerFacade.GetManyObjectsAccessAsync<Models.Dashboard>(
				userFavouriteDashboards.Select(fd => fd.Dashboard),
				user,
				new AccessCheckerOptions(IgnoreHttpContext: true, IgnoreWasUsedTabSettings: true)))
			.ViewModels;

		// Include loads each favourite's Dashboard so it can be used as the dictionary key;
		// AsEnumerable runs the query here and moves the View filter into memory.
		List<FavouriteDashboard> allowedFavouriteDashboards = userFavouriteDashboards.Include(fd => fd.Dashboard).AsEnumerable().Where(fd =>
		{
			// The indexer expects each loaded dashboard to be a key in operationsDictionary.
			Dictionary<string, bool>? accessOperations = operationsDictionary[fd.Dashboard].AccessOperations;
			// A null operations map or a missing View key counts as no access, so that favourite
			// is dropped.
			return accessOperations?.GetValueOrDefault(AccessRightsOperationsConstants.AccessRight_View) ?? false;
		}).ToList();

		return DefaultOperationResult<List<FavouriteDashboard>>.Success(allowedFavouriteDashboards);
	}
		
	public async Task<IOperationResult<Models.Dashboard>>
		CreateAsync
			(Models.Dashboard entity, DashboardItemViewModelTyped[]? dashboardItems = null,
		     CancellationToken cToken = default)
	{
		entity.LastModified = DateTime.UtcNow;

		// Copies the SortOrder of whichever dashboard in the same application the query returns
		// first, with no ordering applied; an application without dashboards yields 0.
		int maximumSortOrder = (await _db.Dashboards.FirstOrDefaultAsync(e => e.ApplicationId == entity.ApplicationId))?.SortOrder ?? 0;
		entity.SortOrder = maximumSortOrder;

		// A null dashboardItems array becomes an empty list, so the new dashboard's Items always
		// come from the supplied view models.
		entity.Items = _mapper.Map<List<DashboardItemViewModelTyped>, List<DashboardItem>>(
			dashboardItems?.ToList() ?? (new List<DashboardItemViewModelTyped>()));

		// Ids gathered from the entity are fed back to rewrite them in the DashboardViewSettings
		// location before the dashboard is added to the context.
		List<string> ids = _dataConfigService.CollectIdsFromEntity(entity);
		await _dataConfigService.ReplaceIdsInDashboardEntity(entity, ids, IdReplacementLocation.DashboardViewSettings);
		await _db.Dashboards.AddAsync(entity);

		// A link row flagged DynamicBlockLink is added only when at least one supplied item is a
		// dynamic block; it is saved in the same SaveChangesAsync as the dashboard.
		if (dashboardItems != null && dashboardItems.Any(e => e.DashboardItemViewSettings.IsDynamicBlock))
		{
			DashboardApplicationLink link = new DashboardApplicationLink
			{
				DashboardId = entity.Id,
				ApplicationId = entity.ApplicationId,
				DynamicBlockLink = true
			};
			await _db.DashboardsApplicationLinks.AddAsync(link);
		}

		await _db.SaveChangesAsync(cToken);

		return DefaultOperationResult<Models.Dashboard>.Success(entity);
	}

	public async Task<IOperationResult<Models.Dashboard>> UpdateAsync
		(int id, Models.Dashboard entity, DashboardItemViewModelTyped[]? dashboardItems = null,
		 CancellationToken cToken = default)
	{
		// An unknown id throws KeyNotFoundException instead of returning a failed result.
		if (!_db.Dashboards.Any(x => x.Id == id))
		{
			throw new KeyNotFoundException();
		}

		entity.LastModified = DateTime.UtcNow;

		_logger.LogInformation("Update dashboard entity...");

		// Both deletes use entity.Id and execute immediately in the database, outside the
		// SaveChangesAsync at the end of this method.
		await _db.DashboardApplicationModifiedInfos
			.Where(info => info.DashboardId == entity.Id)
			.ExecuteDeleteAsync(cancellationToken: cToken);

		await _db.DashboardContainerFields
			.Where(field => field.DashboardId == entity.Id)
			.ExecuteDeleteAsync(cancellationToken: cToken);

		Models.Dashboard dashboardToUpdate = await _db.Dashboards
			.FirstAsync(x => x.Id == id, cancellationToken: cToken);

		// AutoMapper copies the incoming values onto the tracked dashboard, so the tracked
		// instance is what gets saved and returned.
		_mapper.Map(entity, dashboardToUpdate);


		// The item list is replaced wholesale from the view models; a null array leaves the
		// dashboard with no items.
		dashboardToUpdate.Items = _mapper.Map<List<DashboardItem>>(dashboardItems?.ToList() ?? (new List<DashboardItemViewModelTyped>()));

		// Runs on the tracked dashboard after its items are replaced, so dependent data configs
		// are updated against the new item set.
		await _dataConfigService.UpdateDashboardDependentDataConfigsAndTheirDependencies(dashboardToUpdate);

		
		// Three outcomes: dynamic items with no link adds one, dynamic items with a link sets it
		// true, and no dynamic items with an existing link sets it false while keeping the row.
		DashboardApplicationLink link = await _db.DashboardsApplicationLinks.FirstOrDefaultAsync(x => x.DashboardId == id);
		if (dashboardItems != null && dashboardItems.Any(e => e.DashboardItemViewSettings.IsDynamicBlock))
		{
			if (link == null)
			{
				link = new DashboardApplicationLink
				{
					ApplicationId = entity.ApplicationId,
					DashboardId = id,
					DynamicBlockLink = true
				};
				
				await _db.DashboardsApplicationLinks.AddAsync(link, cToken);
			}
			else
			{
				link.DynamicBlockLink = true;
				_db.DashboardsApplicationLinks.Update(link);
			}
		}
		else if (link != null)
		{
			link.DynamicBlockLink = false;
			_db.DashboardsApplicationLinks.Update(link);
		}
		
		await _db.SaveChangesAsync(cToken);
		_logger.LogInformation("Update dashboard complete.");

		return DefaultOperationResult<Models.Dashboard>.Success(dashboardToUpdate);
	}

	/// <summary>
	/// Returns 0 both when the dashboard is missing and when it has no OriginalId, so callers
	/// cannot tell those apart.
	/// </summary>
	public async Task<int> GetOriginalId(int id)
	{
		Models.Dashboard? dash = await _db.Dashboards.FirstOrDefaultAsync(x => x.Id == id);

		return dash?.OriginalId ?? 0;
	}

	/// <summary>
	/// Synchronous lookup; a missing dashboard yields 0.
	/// </summary>
	public int GetSortOrder(int id)
	{
		Models.Dashboard? dash = _db.Dashboards.FirstOrDefault(x => x.Id == id);

		return dash?.SortOrder ?? 0;
	}

	/// <summary>
	/// The first visit for a user and dashboard pair inserts a row with count 1; each later visit
	/// increments that row.
	/// </summary>
	public async Task DashboardVisitRecordAsync(int dashboardId, string userId)
	{
		DashboardVisit? dashboardVisit = await _db.DashboardVisits
			.FirstOrDefaultAsync(f => f.UserId == userId && f.DashboardId == dashboardId);

		if (dashboardVisit == null)
		{
			_db.DashboardVisits.Add(new DashboardVisit
			{
				DashboardId = dashboardId,
				UserId      = userId,
				VisitCount  = 1
			});
		}
		else
		{
			dashboardVisit.VisitCount++;
			_db.Update(dashboardVisit);
		}

		await _db.SaveChangesAsync();
	}

	/// <summary>
	/// Mutates dashboard.Items in place and does nothing when JS visualization is enabled.
	/// </summary>
	public void RemoveJsItemsIfDisable(Models.Dashboard dashboard)
	{
		if (_isJsVisualizationDisabled)
		{
			RecursivelyRemoveItemsByType(dashboard.Items, REMOVE_JS_ITEMS);
		}
	}

	/// <summary>
	/// At each level, matching items are removed first; only survivors are then descended into, so
	/// a removed item's subtree goes with it. Items with a null GraphType are kept.
	/// </summary>
	private void RecursivelyRemoveItemsByType(List<DashboardItem>? items,
		                                     params GraphType[] itemTypesToDelete)
	{
		if (items == null) return;

		items.RemoveAll(x => x.GraphType != null && itemTypesToDelete.Contains((GraphType)x.GraphType));

		foreach (DashboardItem di in items)
		{
			RecursivelyRemoveItemsByType(di.ChildItems, itemTypesToDelete);
		}
	}

	/// <summary>
	/// Refuses to add an item when the dashboard is missing, is itself a copy, or belongs to a
	/// family with any public view access. The item is built from the view model alone;
	/// inputDashboardId is used only for these checks.
	/// </summary>
	public async
		Task<IOperationResult<DashboardItemViewModelTyped>> CreateDashboardItemInDashboardAsync
			(DashboardItemViewModelOld dashboardItemViewModel, int inputDashboardId)
	{
		Models.Dashboard? currentDashboardFromDb = await _db.Dashboards.FirstOrDefaultAsync(dash => dash.Id == inputDashboardId);

		if (currentDashboardFromDb == null)
		{
			return DefaultOperationResult<DashboardItemViewModelTyped>.Fail($"{_localizerShared["DashboardNotFound"]} {inputDashboardId}");
		}

		if (currentDashboardFromDb.OriginalId != null)
		{
			return DefaultOperationResult<DashboardItemViewModelTyped>.Fail(_localizerShared["DashboardIsNotOriginal"]);
		}

		// Starts the family with the dashboard itself; its copies are added only when
		// DuplicateStatus is set.
		List<int> allIds = new List<int> { currentDashboardFromDb.Id };

		if (currentDashboardFromDb.DuplicateStatus)
		{
			// Copies are dashboards whose OriginalId is this id; AddRange runs that query at once.
			allIds.AddRange(_db.Dashboards.Where(dash => dash.OriginalId == currentDashboardFromDb.Id)
				.Select(dash => dash.Id));
		}

		// For example, original 7 with copies 12 and 15 gives allIds [7, 12, 15]; a View access
		// row on 15 for a user with ExternalView blocks creation.
		if (_db.DashboardAccesses.Any(da => allIds.Contains(da.DashboardId) && da.View && da.User.ExternalView))
		{
			return DefaultOperationResult<DashboardItemViewModelTyped>.Fail(_localizerShared["DashboardIsSharedPublically"]);
		}

		DashboardItemViewModelTyped taskResult = await _dashboardItemRepositoryService.CreateAsync(dashboardItemViewModel);

		// A null result from the item repository service becomes a failed result rather than an
		// exception.
		if (taskResult == null)
		{
			return DefaultOperationResult<DashboardItemViewModelTyped>.Fail(_localizerShared["DashboardItemCreateFail"]);
		}

		return DefaultOperationResult<DashboardItemViewModelTyped>.Success(taskResult);
	}

	/// <summary>
	/// Wraps PrepareDashboardItemsAsync and turns formula-preparation and regex-parse exceptions
	/// into failed results; other exceptions still propagate.
	/// </summary>
	private async Task<IOperationResult<List<DashboardItemViewModelTyped>>>
		PrepareDashboardItemsSafeAsync(List<DashboardItemViewModelTyped> items, Guid appId, int dashboardId)
	{
		// nameof gives "appId" and "dashboardId", so the keys become "appid" and "dashboardid".
		var appIdPropertyName = nameof(appId)
			.ToLower();
		var dashboardIdPropertyName = nameof(dashboardId)
			.ToLower();

		// The failure message starts with a localized reference label followed by JSON such as
		// {"appid":"<guid>","dashboardid":42}, to which the exception text is appended.
		string errMessage = $"{_localizerShared["Common_K_Reference"]}: {JsonSerializer.Serialize(new Dictionary<string, object>
		{
			{ appIdPropertyName, appId },
			{ dashboardIdPropertyName, dashboardId }
		})}";

		try
		{
			List<DashboardItemViewModelTyped> newItems = await PrepareDashboardItemsAsync(items, appId, dashboardId, true);
			return DefaultOperationResult<List<DashboardItemViewModelTyped>>.Success(newItems);
		}
		catch (FormulasPrepareException fpe)
		{
			// A FormulasPrepareException may carry several messages, and each goes on its own
			// line.
			errMessage += $"\n{string.Join("\n", fpe.Messages)}";
			return DefaultOperationResult<List<DashboardItemViewModelTyped>>.Fail(errMessage);
		}
		catch (RegexParseException rpe)
		{
			errMessage += $"\n{rpe.Message}";
			return DefaultOperationResult<List<DashboardItemViewModelTyped>>.Fail(errMessage);
		}
	}

	public async Task<List<DashboardItemViewModelTyped>> PrepareDashboardItemsAsync
		(List<DashboardItemViewModelTyped> items, Guid appId, int dashboardId, bool throwPrepareFormulasException = false)
	{
		// The app is dereferenced without a null check in the first log line, so appId must name
		// an existing application.
		Models.Application? app = await _appRepo.GetAppAsync(appId);

		// The trace sub-scope is disposed in the finally block, so it closes even when preparation
		// throws.
		TraceEventsLogScope<TraceEventsLog> preparingDashboardItemsSubScope =
			_traceLogger.DeriveTraceEventsLogScope("Preparing dashboard items");

		try
		{
			preparingDashboardItemsSubScope.Log($"App id: '{app!.ExternalId}'");
			preparingDashboardItemsSubScope.Log($"Dashboard id: '{dashboardId}'");

			var newItems = new List<DashboardItemViewModelTyped>();

			bool containsTextItem = items.Exists(x => x.GraphTypeId == (int)GraphType.text);
			if (containsTextItem)
			{
				// Sorting on the boolean moves text items to the front, and LINQ's stable sort
				// keeps the remaining order: [chart, text, table, text] becomes [text, text,
				// chart, table]. The sort builds a new list, so the caller's list order is
				// unchanged.
				items = items.OrderByDescending(x => x.GraphTypeId == (int)GraphType.text).ToList();
			}

			foreach (var item in items)
			{
				List<string>? uploads = item.TypedDataConfigAdditional?.Uploads;
				// Only the first upload is moved to image storage; any further entries are left as
				// they are.
				if (uploads is { Count: > 0 })
				{
					_filesService.MoveFileToImageStorage(item.TypedDataConfigAdditional!.Uploads[0]);
				}

				// FlatDataConfigs is reassigned on the caller's item before mapping, so the input
				// items are also modified.
				item.FlatDataConfigs = _dataConfigService.PrepareFlatDataConfigs(item.FlatDataConfigs);

				// AutoMapper builds a new view model from the prepared item, and that new object
				// is what the returned list holds.
				newItems.Add(_mapper.Map<DashboardItemViewModelTyped>(item));
			}

			return newItems;
		}
		finally
		{
			preparingDashboardItemsSubScope?.Dispose();
		}
	}
	
	public async Task<Models.Dashboard> DuplicateDashboardAsync
		(Models.Dashboard dashboardToCopy, string userId, string[] namesDashboards,
		 CancellationToken cToken = default)
	{
		// Items are loaded untracked and flat by DashboardId, replacing whatever Items the passed
		// dashboard held.
		dashboardToCopy.Items = await _db.DashboardItems
			.Include(x => x.ParentItemId)
			.AsNoTracking()
			.Where(i => i.DashboardId == dashboardToCopy.Id)
			.ToListAsync(cancellationToken: cToken);

		// The duplicator receives the user, the existing dashboard names and the localized "_copy"
		// label, and its result replaces dashboardToCopy for the remaining steps.
		dashboardToCopy = DashboardDuplicator.DuplicateDashboard
			(dashboardToCopy, userId, namesDashboards, _localizer["_copy"]);

		// As in CreateAsync, ids on the copy are collected and rewritten in the view settings
		// before the copy is added to the context.
		List<string> ids = _dataConfigService.CollectIdsFromEntity(dashboardToCopy);
		await _dataConfigService.ReplaceIdsInDashboardEntity(dashboardToCopy, ids, IdReplacementLocation.DashboardViewSettings);

		await _db.Dashboards.AddAsync(dashboardToCopy, cToken);

		// A single save inserts the copy together with its items, and the saved copy is returned.
		await _db.SaveChangesAsync(cToken);
		return dashboardToCopy;
	}
}
