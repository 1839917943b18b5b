/*
 * Holds the dependencies of DashboardItemRepositoryService: repositories for dashboards, dashboard
 * items, applications, directories, visualizations, favourites and user filters, plus domain
 * services, two localizers, two mappers, a database context and one bool flag. Every field is
 * readonly, so it can be assigned only in an initializer or constructor and then stays fixed for
 * the life of the instance.
 */
using AutoMapper;
using Microsoft.Extensions.Localization;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService.Filters;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Infrastructure.Mappers.Interfaces;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
    private readonly IDashboardItemRepository _dashboardItemRepository;
    private readonly IApplicationRepository _applicationRepository;
    private readonly IDirectoryRepository _directoryRepository;
    private readonly IDashboardRepository _dashboardRepository;
    private readonly ResourceServiceProxy _resourceService;
    private readonly IUsersService _usersService;
    private readonly IUserExplorationsRepository _userExplorationsRepository;
    private readonly IVisualizationRepository _visualizationRepository;
    private readonly IFavouriteDashboardsRepository _favouriteDashboardsRepository;
    private readonly IUserFiltersRepository _userFiltersRepository;
    private readonly IVariablesService _variablesService;
    private readonly IAutoSavedDashboardDataService _autoSavedDashboardDataService;
    private readonly IDashboardItemBaseDataSettingsRepository _dashboardItemBaseDataSettingsRepository;
    private readonly IDashboardItemViewSettingsRepository _dashboardItemViewSettingsRepository;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    private readonly IGetExpressionService _getExpressionService;
    private readonly IDashboardItemExtraHintService _dashboardItemExtraHintService;
    /// <summary>
    /// The two localizers are typed on different resource classes, SharedResource and GraphType, so
    /// each looks up its strings in its own resource set.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    private readonly IStringLocalizer<GraphType> _visualizationLocalizer;
    /// <summary>
    /// _mapper and _localMapper have the same IMapper type but are separate fields and can hold
    /// different instances, so using one in place of the other at a call site may change which
    /// mapper runs.
    /// </summary>
    private readonly IMapper _mapper;
    private readonly IMapper _localMapper;
    private readonly IFilterService _filterService;
    /// <summary>
    /// Unlike the interface-typed IFilterService above it, this is a concrete class, so anything
    /// put in its place must be that type or derive from it.
    /// </summary>
    private readonly DashboardItemFilterService _dashboardItemFilterService;
    private readonly IApplicationViewSettingsService _applicationViewSettingsService;
    private readonly IDashboardItemTopService _dashboardItemTopService;
    private readonly IDashboardItemSortService _dashboardItemSortService;
    private readonly IDashboardItemDrillStateService _dashboardItemDrillStateService;
    private readonly ICustomValueConfigService _customValueConfigService;
    private readonly ISettingsService _settingsService;
    private readonly IConditionalFormatService _conditionalFormatService;
    private readonly IConditionalDisplayService _conditionalDisplayService;
    private readonly DashboardItemActionRepositoryService _actionRepository;
    /// <summary>
    /// This flag is set once per instance, so changing its value means building a new service
    /// instance.
    /// </summary>
    private readonly bool _isJsVisualizationDisabled;
    private readonly DashboardItemDataSettingsService _dashboardItemDataSettings;
    /// <summary>
    /// The concrete database context is held next to the repository abstractions, so code in this
    /// class can reach the database without going through a repository.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IReferenceLineService _referenceLineService;
    private readonly IUrlFilterService _urlFilterService;
    private readonly ICommonMapper _commonMapper;
    private readonly IUserFilterHistoryService _userFilterHistoryService;
}
