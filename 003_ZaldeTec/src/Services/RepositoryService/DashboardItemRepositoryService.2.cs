/*
 * Constructor of the dashboard item repository service. It receives repositories, domain services,
 * the database context, application settings and a trace logger by injection and stores them in
 * readonly fields of the partial class. It also builds a private AutoMapper mapper that converts
 * between the dashboard item repository model, several per-type view-settings repository models
 * and one typed view model, DashboardItemViewModelTyped. The item map supplies identity, graph
 * type, parent, visualization and title and leaves layout alone. The view-settings maps supply
 * layout and the type-specific additional config. One flag from the application settings is read
 * once here and kept for the lifetime of the instance.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using AutoMapper;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Core;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Formulas;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.DataSource;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.RepositoryService.Filters;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.User;

namespace ZaldeTec.Services.RepositoryService;

/// <summary>
/// Сервис получения информации для дашбордов
/// </summary>
public sealed partial class DashboardItemRepositoryService
{
    #region Инициализация

    /// <summary>
    /// Copied from AppSettings.IsJsVisualizationDisabled when the constructor runs. The bool is
    /// read through IOptions.Value only once, so this instance keeps the value it saw at
    /// construction.
    /// </summary>
    private readonly bool _isJsVisualizationDisabled;
    private readonly IDashboardRepository _dashboardRepository;
    private readonly IUsersService _usersService;
    private readonly IApplicationRepository _applicationRepository;
    private readonly IDirectoryRepository _directoryRepository;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IUserExplorationsRepository _userExplorationsRepository;
    private readonly IVariablesService _variablesService;
    private readonly IMapper _mapper;
    private readonly IAutoSavedDashboardDataService _autoSavedDashboardDataService;
    private readonly IDashboardItemRepository _dashboardItemRepository;
    private readonly IDashboardItemBaseDataSettingsRepository _dashboardItemBaseDataSettingsRepository;
    private readonly IDashboardItemViewSettingsRepository _dashboardItemViewSettingsRepository;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    private readonly IDashboardItemExtraHintService _dashboardItemExtraHintService;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    private readonly IFilterService _filterService;
    /// <summary>
    /// Injected as the concrete DashboardItemFilterService rather than through an interface, so the
    /// container has to be able to resolve that class itself.
    /// </summary>
    private readonly DashboardItemFilterService _dashboardItemFilterService;
    private readonly IVisualizationRepository _visualizationRepository;
    private readonly IFavouriteDashboardsRepository _favouriteDashboardsRepository;
    private readonly IUserFiltersRepository _userFiltersRepository;
    private readonly IApplicationViewSettingsService _applicationViewSettingsService;
    private readonly IDashboardItemTopService _dashboardItemTopService;
    private readonly IDashboardItemSortService _dashboardItemSortService;
    private readonly IDashboardItemDrillStateService _dashboardItemDrillStateService;
    private readonly ICustomValueConfigService _customValueConfigService;
    private readonly ISettingsService _settingsService;
    private readonly IConditionalFormatService _conditionalFormatService;
    private readonly IConditionalDisplayService _conditionalDisplayService;
    private readonly DashboardItemActionRepositoryService _actionRepository;
    private readonly DashboardItemDataSettingsService _dashboardItemDataSettings;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IReferenceLineService _referenceLineService;
    private readonly IUrlFilterService _urlFilterService;
    /// <summary>
    /// Mapper built in the constructor from its own configuration, separate from the injected
    /// _mapper. It knows only the maps declared below, so asking it to map any other pair of types
    /// fails at runtime with an AutoMapper mapping exception.
    /// </summary>
    private readonly IMapper _localMapper;
    private readonly ICommonConverter _commonConverter;
    private readonly IUserFilterHistoryService _userFilterHistoryService;
    private readonly IModifyExpressionService _modifyExpressionService;
    private readonly IApplicationDataContainer _applicationDataContainer;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    /// <summary>
    /// Every argument is resolved by the DI container. appSettings is not kept as a field; only the
    /// flag it carries is stored.
    /// </summary>
    public DashboardItemRepositoryService(
        IDashboardItemRepository dashboardItemRepository,
        IUsersService usersService,
        IApplicationRepository applicationRepository,
        IDirectoryRepository directoryRepository,
        IDashboardRepository dashboardRepository,
        IAccessCheckerFacade accessCheckerFacade,
        IUserExplorationsRepository userExplorationsRepository,
        IVisualizationRepository visualizationRepository,
        IFavouriteDashboardsRepository favouriteDashboardsRepository,
        IUserFiltersRepository userFiltersRepository,
        IVariablesService variablesService,
        IMapper mapper,
        IAutoSavedDashboardDataService autoSavedDashboardDataService,
        IDashboardItemBaseDataSettingsRepository dashboardItemBaseDataSettingsRepository,
        IDashboardItemViewSettingsRepository dashboardItemViewSettingsRepository,
        IStringLocalizer<SharedResource> sharedLocalizer,
        IDashboardItemExtraHintService dashboardItemExtraHintService,
        IDashboardItemFieldService dashboardItemFieldService,
        IFilterService filterService,
        DashboardItemFilterService dashboardItemFilterService,
        IApplicationViewSettingsService applicationViewSettingsService,
        IDashboardItemTopService dashboardItemTopService,
        IDashboardItemSortService dashboardItemSortService,
        IDashboardItemDrillStateService dashboardItemDrillStateService,
        ICustomValueConfigService customValueConfigService,
        ISettingsService settingsService,
        IConditionalFormatService conditionalFormatService,
        IConditionalDisplayService conditionalDisplayService,
        IOptions<AppSettings> appSettings,
        DashboardItemActionRepositoryService actionRepository,
        DashboardItemDataSettingsService dashboardItemDataSettings,
        ZaldeTecDatabaseContext db,
        IReferenceLineService referenceLineService,
        IUrlFilterService urlFilterService,
        ICommonConverter commonConverter,
        IUserFilterHistoryService userFilterHistoryService,
        IModifyExpressionService modifyExpressionService,
        IApplicationDataContainer applicationDataContainer,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        // Dependencies are stored as given, with no null checks in this constructor, and the order
        // of assignment has no effect on behaviour.
        _usersService = usersService;
        _applicationRepository = applicationRepository;
        _directoryRepository = directoryRepository;
        _dashboardRepository = dashboardRepository;
        _accessCheckerFacade = accessCheckerFacade;
        _userExplorationsRepository = userExplorationsRepository;
        _visualizationRepository = visualizationRepository;
        _favouriteDashboardsRepository = favouriteDashboardsRepository;
        _userFiltersRepository = userFiltersRepository;
        _variablesService = variablesService;
        _mapper = mapper;
        _autoSavedDashboardDataService = autoSavedDashboardDataService;
        _dashboardItemRepository = dashboardItemRepository;
        _dashboardItemBaseDataSettingsRepository = dashboardItemBaseDataSettingsRepository;
        _dashboardItemViewSettingsRepository = dashboardItemViewSettingsRepository;
        _sharedLocalizer = sharedLocalizer;
        _dashboardItemExtraHintService = dashboardItemExtraHintService;
        _dashboardItemFieldService = dashboardItemFieldService;
        _filterService = filterService;
        _dashboardItemFilterService = dashboardItemFilterService;
        _applicationViewSettingsService = applicationViewSettingsService;
        _dashboardItemTopService = dashboardItemTopService;
        _dashboardItemSortService = dashboardItemSortService;
        _dashboardItemDrillStateService = dashboardItemDrillStateService;
        _customValueConfigService = customValueConfigService;
        _settingsService = settingsService;
        _conditionalFormatService = conditionalFormatService;
        _conditionalDisplayService = conditionalDisplayService;
        _actionRepository = actionRepository;
        _dashboardItemDataSettings = dashboardItemDataSettings;
        _db = db;
        _referenceLineService = referenceLineService;
        _urlFilterService = urlFilterService;

        // The configuration is created and compiled each time the constructor runs, and
        // CreateMapper returns a mapper bound to it. ReverseMap on each entry also registers the
        // opposite direction, so the same rules can turn a DashboardItemViewModelTyped back into
        // the repository models.
        _localMapper = new MapperConfiguration(cfg =>
        {
            // Item identity and metadata map: GraphType feeds GraphTypeId and ParentItemId feeds
            // ParentId. LayoutViewModel is ignored, so mapping an item model onto an existing view
            // model leaves layout that was filled from view settings untouched.
            cfg.CreateMap<DashboardItemModelRepository, DashboardItemViewModelTyped>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.GraphTypeId, opt => opt.MapFrom(src => src.GraphType))
                    .ForMember(dest => dest.FlatGraphConfigs, opt => opt.MapFrom(src => src.FlatGraphConfigs))
                    .ForMember(dest => dest.ParentId, opt => opt.MapFrom(src => src.ParentItemId))
                    .ForMember(dest => dest.VisualizationId, opt => opt.MapFrom(src => src.VisualizationId))
                    .ForMember(dest => dest.Title, opt => opt.MapFrom(src => src.Title))
                    .ForMember(dest => dest.LayoutViewModel, opt => opt.Ignore())
                    .ReverseMap();

            // Base layout map, reused by the entries below through IncludeBase. The view-settings
            // row's DashboardItemId becomes the view model Id, and the flat Height, Width, ZIndex,
            // X and Y columns go into the nested LayoutViewModel. For example, a row with X = 10
            // and Y = 20 yields LayoutViewModel.Position.X = 10 and Position.Y = 20.
            cfg.CreateMap<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.DashboardItemId))
                    .ForPath(dest => dest.LayoutViewModel.Height, opt => opt.MapFrom(src => src.Height))
                    .ForPath(dest => dest.LayoutViewModel.Width, opt => opt.MapFrom(src => src.Width))
                    .ForPath(dest => dest.LayoutViewModel.ZIndex, opt => opt.MapFrom(src => src.ZIndex))
                    .ForPath(dest => dest.LayoutViewModel.Position.X, opt => opt.MapFrom(src => src.X))
                    .ForPath(dest => dest.LayoutViewModel.Position.Y, opt => opt.MapFrom(src => src.Y))
                    .ReverseMap();

            // Container settings add the selected tab index and sort order on top of the inherited
            // Id and layout rules.
            cfg.CreateMap<ContainerViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .ForMember(dest => dest.SelectedTabIndex, opt => opt.MapFrom(src => src.SelectedTabIndex))
                    .ForMember(dest => dest.SortOrder, opt => opt.MapFrom(src => src.SortOrder))
                    .ReverseMap();

            // Pivot settings write the stored DataDrill into
            // TypedDataConfigAdditional.PivotTable.DrillState, together with MeasuresPosition.
            // ForPath is used because both targets sit two levels below the view model rather than
            // on it directly.
            cfg.CreateMap<PivotViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .ForPath(dest => dest.TypedDataConfigAdditional.PivotTable.DrillState, opt => opt.MapFrom(src => src.DataDrill))
                    .ForPath(dest => dest.TypedDataConfigAdditional.PivotTable.MeasuresPosition, opt => opt.MapFrom(src => src.MeasuresPosition))
                    .ReverseMap();

            // Geo settings carry their GeoLayers into TypedDataConfigAdditional. Id and layout
            // still come from the included base map.
            cfg.CreateMap<GeoViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .ForPath(dest => dest.TypedDataConfigAdditional.GeoLayers, opt => opt.MapFrom(src => src.GeoLayers))
                    .ReverseMap();

            // Image settings carry their Uploads into TypedDataConfigAdditional. Apart from that,
            // only the inherited Id and layout rules apply.
            cfg.CreateMap<ImageViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .ForPath(dest => dest.TypedDataConfigAdditional.Uploads, opt => opt.MapFrom(src => src.Uploads))
                    .ReverseMap();

            // Variable control settings hold only a VariableId, which lands in
            // TypedDataConfigAdditional.VariableControls.Id. The rest of the variable control data
            // is not filled by this map.
            cfg.CreateMap<VariableControlViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .ForPath(dest => dest.TypedDataConfigAdditional.VariableControls.Id, opt => opt.MapFrom(src => src.VariableId))
                    .ReverseMap();

            // Button settings declare no members of their own, so this entry only reuses the base
            // Id and layout rules. It is still needed, because without a configured map
            // _localMapper could not map a button's view settings at all.
            cfg.CreateMap<ButtonViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                    .ReverseMap();
        }).CreateMapper();
        // Only this boolean is taken from the options. The remaining assignments finish copying
        // the injected dependencies into their fields.
        _isJsVisualizationDisabled = appSettings.Value.IsJsVisualizationDisabled;
        _commonConverter = commonConverter;
        _userFilterHistoryService = userFilterHistoryService;
        _applicationDataContainer = applicationDataContainer;
        _traceLogger = traceLogger;
        _modifyExpressionService = modifyExpressionService;
    }

    #endregion
}
