/*
 * Holds, as readonly fields of one part of a sealed partial class, the repositories, services,
 * mappers, localizer, database context, trace logger and one boolean switch that the class's other
 * parts share. Because every field is readonly, each can be assigned only in a constructor or
 * field initializer of the class. Every other member therefore sees the same references for the
 * whole lifetime of an instance. Most fields are typed as interfaces, but a few name concrete
 * classes directly.
 */
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Access;
using ZaldeTec.Applications;
using ZaldeTec.Core;
using ZaldeTec.Core.Crypto.HashService.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.DBConnectors.Queries;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Jobs;
using ZaldeTec.Core.Jobs.HangfireJobs;
using ZaldeTec.Core.Models;
using ZaldeTec.Core.Models.AppSettings.Audit.ModelActionsAudit;
using ZaldeTec.Core.Models.DashboardItems;
using ZaldeTec.Core.Models.DashboardItems.Chart;
using ZaldeTec.Core.Models.DashboardItems.Chart.Formulas;
using ZaldeTec.Core.Models.DashboardItems.Chart.Layouts;
using ZaldeTec.Core.Models.DashboardItems.Views;
using ZaldeTec.Core.Models.DashboardItems.Views.Base;
using ZaldeTec.Core.Models.Filters;
using ZaldeTec.Core.Models.Sharing;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.ViewModels;
using ZaldeTec.Core.ViewModels.ApplicationItem;
using ZaldeTec.Core.ViewModels.DashboardItem;
using ZaldeTec.Core.ViewModels.DashboardItem.FormulaOperations;
using ZaldeTec.Core.ViewModels.DashboardItem.RewriteMeasure;
using ZaldeTec.Core.ViewModels.Dashboards;
using ZaldeTec.Database.DbContext;
using ZaldeTec.DataContainer;
using ZaldeTec.Dialect.Helpers;
using ZaldeTec.DrillDowns;
using ZaldeTec.DrillDowns.DrillCore;
using ZaldeTec.Formulas;
using ZaldeTec.Formulas.Drills;
using ZaldeTec.Formulas.FieldFormula;
using ZaldeTec.Formulas.FormulaTemplates;
using ZaldeTec.Formulas.Sorting;
using ZaldeTec.Formulas.Suppresses;
using ZaldeTec.Formulas.ViewFilters;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Login;
using ZaldeTec.Modules.Access;
using ZaldeTec.Privileges;
using ZaldeTec.QueryEngine;
using ZaldeTec.Repositories.Common;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Common;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.DashboardItem.FormulaOperations;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.Interfaces.Inbox;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Resources;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Base;
using ZaldeTec.Services.Extensions;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.QueryLogRepository;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Export;
using ZaldeTec.Services.Interfaces.RepositoryService.Export.Excel;
using ZaldeTec.Services.Interfaces.RepositoryService.Export.Excel.Models;
using ZaldeTec.Services.RepositoryService.DashboardItemActions;
using ZaldeTec.Services.RepositoryService.DataExport;
using ZaldeTec.Services.RepositoryService.Filters;
using ZaldeTec.Services.Services;
using ZaldeTec.Services.Services.ApplicationSettings;
using System.Resources;
using System.Text.Json;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardItemRepositoryService
    {
        private readonly IDashboardItemRepository _dashboardItemRepository;
        private readonly IApplicationRepository _applicationRepository;
        private readonly IDirectoryRepository _directoryRepository;
        private readonly IDashboardRepository _dashboardRepository;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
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
        private readonly IDashboardItemExtraHintService _dashboardItemExtraHintService;
        /// <summary>
        /// The localizer is bound to SharedResource, so every text lookup made through it resolves
        /// against that one resource set.
        /// </summary>
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        /// <summary>
        /// This is one of two IMapper fields. Because _localMapper is a separate field, the two can
        /// hold different instances, and code using either must not assume they share a mapping
        /// configuration.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IMapper _localMapper;
        private readonly IFilterService _filterService;
        /// <summary>
        /// Unlike most dependencies here, this is typed to a concrete class rather than an
        /// interface. Replacing its implementation means changing this field's type and whatever
        /// assigns it.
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
        /// <summary>
        /// This field is also typed to a concrete class. The same holds for
        /// _dashboardItemDataSettings and _db, so those three tie this class to specific
        /// implementations.
        /// </summary>
        private readonly DashboardItemActionRepositoryService _actionRepository;
        /// <summary>
        /// This plain flag is set once, since the field is readonly. A later change to the value it
        /// reflects reaches only instances created after that change.
        /// </summary>
        private readonly bool _isJsVisualizationDisabled;
        private readonly DashboardItemDataSettingsService _dashboardItemDataSettings;
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IReferenceLineService _referenceLineService;
        private readonly IUrlFilterService _urlFilterService;
        private readonly ICommonConverter _commonConverter;
        private readonly IUserFilterHistoryService _userFilterHistoryService;
        private readonly IModifyExpressionService _modifyExpressionService;
        private readonly IApplicationDataContainer _applicationDataContainer;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;
    }
}
