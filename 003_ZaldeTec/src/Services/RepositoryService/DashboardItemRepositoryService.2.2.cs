/*
 * Builds the service by storing each injected repository, service, localizer and database context
 * for its other methods, then compiling a private AutoMapper mapper that turns stored dashboard
 * items and their per-type view settings into `DashboardItemViewModelTyped`. The item map fills
 * identity, graph type, parent, visualization and title. The view-settings maps fill layout size,
 * position and stacking, plus extra fields for container, pivot, geo, image and variable-control
 * items. Every map is declared with `ReverseMap`, so one configuration also converts view models
 * back into repository models. The last step reads the JavaScript-visualization flag from app
 * settings.
 */
using AutoMapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System.Text.Json;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Infrastructure.Services;
using ZaldeTec.Models.Common;
using ZaldeTec.Models.Dashboard;
using ZaldeTec.Models.Dashboard.Actions;
using ZaldeTec.Models.Dashboard.Items;
using ZaldeTec.Models.Dashboard.Users;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Applications;
using ZaldeTec.Repositories.RepositoryModel.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.Directory;
using ZaldeTec.Repositories.RepositoryModel.VariableSettings;
using ZaldeTec.Repositories.RepositoryModel.Visualizations;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.SerializationTypes.UrlFilter;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.RepositoryService.Filters;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Errors;
using ZaldeTec.ViewModels.Results;
using ZaldeTec.ViewModels.UserSettings.UrlFilter;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
    /// <summary>
    /// Every parameter is kept in a field of the same name. The only work beyond storage is
    /// building `_localMapper` and reading `IsJsVisualizationDisabled`.
    /// </summary>
    public DashboardItemRepositoryService(
        IDashboardItemRepository dashboardItemRepository,
        IUsersService usersService,
        IApplicationRepository applicationRepository,
        IDirectoryRepository directoryRepository,
        IDashboardRepository dashboardRepository,
        ResourceServiceProxy resourceService,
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
        IStringLocalizer<GraphType> visualizationLocalizer,
        IDashboardItemExtraHintService dashboardItemExtraHintService,
        IGetExpressionService getExpressionService,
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
        ICommonMapper commonMapper,
        IUserFilterHistoryService userFilterHistoryService)
    {
        _usersService = usersService;
        _applicationRepository = applicationRepository;
        _directoryRepository = directoryRepository;
        _dashboardRepository = dashboardRepository;
        _resourceService = resourceService;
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
        _visualizationLocalizer = visualizationLocalizer;
        _dashboardItemExtraHintService = dashboardItemExtraHintService;
        _getExpressionService = getExpressionService;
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
        // `_localMapper` is a second mapper, separate from the injected `_mapper`, and is built
        // once per service instance. It only knows the maps declared below, so asking it for any
        // other type pair fails at map time.
        _localMapper = new MapperConfiguration(cfg =>
        {
            // The item map pairs members whose names differ: `GraphType` becomes `GraphTypeId` and
            // `ParentItemId` becomes `ParentId`. The remaining `ForMember` calls spell out
            // same-named pairs. `ReverseMap` also creates the view-model-to-repository direction
            // from these same rules.
            cfg.CreateMap<DashboardItemModelRepository, DashboardItemViewModelTyped>()
                .ForMember(dest => dest.Id, opt =>
                {
                    opt.MapFrom(src => src.Id);
                })
                .ForMember(dest => dest.GraphTypeId, opt =>
                {
                    opt.MapFrom(src => src.GraphType);
                })
                .ForMember(dest => dest.FlatGraphConfigs, opt =>
                {
                    opt.MapFrom(src => src.FlatGraphConfigs);
                })
                .ForMember(dest => dest.ParentId, opt =>
                {
                    opt.MapFrom(src => src.ParentItemId);
                })
                .ForMember(dest => dest.VisualizationId, opt =>
                {
                    opt.MapFrom(src => src.VisualizationId);
                })
                .ForMember(dest => dest.Title, opt =>
                {
                    opt.MapFrom(src => src.Title);
                })
                .ForMember(dest => dest.LayoutViewModel, opt =>
                {
                    // `Ignore` keeps this map from touching `LayoutViewModel`. When the item map
                    // is applied to an object that a view-settings map has already filled, the
                    // layout it set is left in place.
                    opt.Ignore();
                })
                .ReverseMap();

            // `ForPath` writes into members nested inside `LayoutViewModel`, which `ForMember`
            // cannot target. Example: a settings row with `X` = 10 and `Y` = 20 yields
            // `LayoutViewModel.Position.X` = 10 and `Position.Y` = 20. The reverse map reads those
            // two nested values back into the flat `X` and `Y`. `DashboardItemId` becomes the view
            // model `Id`.
            cfg.CreateMap<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .ForMember(dest => dest.Id, opt =>
                {
                    opt.MapFrom(src => src.DashboardItemId);
                })
                .ForPath(dest => dest.LayoutViewModel.Height, opt =>
                {
                    opt.MapFrom(src => src.Height);
                })
                .ForPath(dest => dest.LayoutViewModel.Width, opt =>
                {
                    opt.MapFrom(src => src.Width);
                })
                .ForPath(dest => dest.LayoutViewModel.ZIndex, opt =>
                {
                    opt.MapFrom(src => src.ZIndex);
                })
                .ForPath(dest => dest.LayoutViewModel.Position.X, opt =>
                {
                    opt.MapFrom(src => src.X);
                })
                .ForPath(dest => dest.LayoutViewModel.Position.Y, opt =>
                {
                    opt.MapFrom(src => src.Y);
                })
                .ReverseMap();

            // `IncludeBase` reuses the base map's `Id` and layout rules, so this map only adds
            // `SelectedTabIndex` and `SortOrder`. Each derived map below follows the same pattern.
            cfg.CreateMap<ContainerViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .ForMember(dest => dest.SelectedTabIndex, opt =>
                {
                    opt.MapFrom(src => src.SelectedTabIndex);
                })
                .ForMember(dest => dest.SortOrder, opt =>
                {
                    opt.MapFrom(src => src.SortOrder);
                })
                .ReverseMap();

            // For pivot settings, `DataDrill` goes to
            // `TypedDataConfigAdditional.PivotTable.DrillState` and `MeasuresPosition` goes beside
            // it. The names differ, so the drill-state path must stay explicit for both directions
            // to work.
            cfg.CreateMap<PivotViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .ForPath(dest => dest.TypedDataConfigAdditional.PivotTable.DrillState, opt =>
                {
                    opt.MapFrom(src => src.DataDrill);
                })
                .ForPath(dest => dest.TypedDataConfigAdditional.PivotTable.MeasuresPosition, opt =>
                {
                    opt.MapFrom(src => src.MeasuresPosition);
                })
                .ReverseMap();

            // Geo settings add only their layer collection, placed under
            // `TypedDataConfigAdditional.GeoLayers`.
            cfg.CreateMap<GeoViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .ForPath(dest => dest.TypedDataConfigAdditional.GeoLayers, opt =>
                {
                    opt.MapFrom(src => src.GeoLayers);
                })
                .ReverseMap();

            // Image settings add only their uploads, placed under
            // `TypedDataConfigAdditional.Uploads`.
            cfg.CreateMap<ImageViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .ForPath(dest => dest.TypedDataConfigAdditional.Uploads, opt =>
                {
                    opt.MapFrom(src => src.Uploads);
                })
                .ReverseMap();

            // `VariableId` becomes `TypedDataConfigAdditional.VariableControls.Id`. In the reverse
            // direction, that nested `Id` is the value written back to `VariableId`.
            cfg.CreateMap<VariableControlViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .ForPath(dest => dest.TypedDataConfigAdditional.VariableControls.Id, opt =>
                {
                    opt.MapFrom(src => src.VariableId);
                })
                .ReverseMap();

            // Button settings carry nothing beyond the base layout. The map is still declared so
            // that button settings can be mapped by this mapper, which only accepts the type pairs
            // listed here.
            cfg.CreateMap<ButtonViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .IncludeBase<BaseViewSettingsRepositoryModel, DashboardItemViewModelTyped>()
                .ReverseMap();
        }).CreateMapper();

        // The flag is read once here. A settings value that changes after construction is not seen
        // by this instance.
        _isJsVisualizationDisabled = appSettings.Value.IsJsVisualizationDisabled;
        _commonMapper = commonMapper;
        _userFilterHistoryService = userFilterHistoryService;
    }
}
