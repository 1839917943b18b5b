/*
 * Wires the application's dependency injection through four extension methods on
 * IServiceCollection that startup code calls. AddCache sets up the memory cache and a set of named
 * FusionCache instances. AddRepository and AddServices map interfaces and concrete classes to
 * implementations with singleton, scoped or transient lifetimes. AddSwagger configures OpenAPI
 * generation, and the private CSharpName helper builds its schema ids. Nothing is resolved until
 * the container is built, so the order of calls and lines does not limit which dependencies a
 * factory can ask for. When one service type is registered more than once, a single resolve gets
 * the last registration, and an IEnumerable resolve gets all of them in registration order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Clickhouse.Interfaces;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Connectors.GeoServer.HTTP;
using ZaldeTec.Connectors.GeoServer.HTTP.Auth;
using ZaldeTec.Connectors.GeoServer.HTTP.Auth.SelectionStrategy;
using ZaldeTec.Connectors.GeoServer.HTTP.WebServices;
using ZaldeTec.Connectors.GeoServer.HTTP.WebServices.SelectionStrategy;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.FileWatchers;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Interfaces.Services.BackgroundServerServices;
using ZaldeTec.Core.Interfaces.Services.BackgroundServerServices.Keepers;
using ZaldeTec.Core.Interfaces.Services.Emails;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataConnectionHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DataHandlers.MetaInformation.Implemenation;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.ETL.Providers;
using ZaldeTec.ETL.Providers.Implementations;
using ZaldeTec.ETL.SchemaBrowser.Factories;
using ZaldeTec.ETL.SchemaBrowser.Factories.Implementations;
using ZaldeTec.ETL.SchemaBrowser.Services;
using ZaldeTec.ETL.SchemaBrowser.Services.Implementations;
using ZaldeTec.ETL.Services;
using ZaldeTec.ETL.Services.Implementations;
using ZaldeTec.Export;
using ZaldeTec.Export.Exporters.ApplicationsDataToArchiveFileExporters;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.Export.Exporters.PdfToArchiveFileExporters;
using ZaldeTec.Export.Interfaces;
using ZaldeTec.Export.PackageCreators;
using ZaldeTec.ExportPDF.Generators;
using ZaldeTec.FileWatchers;
using ZaldeTec.Formulas.Helpers.Validators;
using ZaldeTec.Infrastructure.Caching;
using ZaldeTec.Infrastructure.Converters;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.DirectModeValidation;
using ZaldeTec.LogStorages.Measurers;
using ZaldeTec.Mails.Services;
using ZaldeTec.Mediators;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.NLog;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryBuilders.Interfaces;
using ZaldeTec.Repositories.Implementation;
using ZaldeTec.Repositories.Implementation.Action;
using ZaldeTec.Repositories.Implementation.Admin;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Implementation.BackgroundProcesses;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.DataSet;
using ZaldeTec.Repositories.Implementation.DataSource;
using ZaldeTec.Repositories.Implementation.Directory;
using ZaldeTec.Repositories.Implementation.EmailReports;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Implementation.Restrictions;
using ZaldeTec.Repositories.Implementation.Themes;
using ZaldeTec.Repositories.Implementation.VisualizationsSettings;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Admin;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.Interfaces.DimensionFitler;
using ZaldeTec.Repositories.Interfaces.EmailReports;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.Interfaces.Restrictions;
using ZaldeTec.Repositories.Interfaces.Themes;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.SelectionStrategies;
using ZaldeTec.Services;
using ZaldeTec.Services.Access;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.ApplicationServices.DashboardDuplication;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.AppModels.DataSetReplacers;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Etl.SectionAccessTables;
using ZaldeTec.Services.Etl.ShadowTables;
using ZaldeTec.Services.AuditArchivingServices;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.AuditArchivingServices.UseCases;
using ZaldeTec.Services.BackgroundProcesses;
using ZaldeTec.Services.BackgroundProcesses.Keepers;
using ZaldeTec.Services.BackgroundServerServices;
using ZaldeTec.Services.BackgroundServerServices.Keepers;
using ZaldeTec.Services.Files;
using ZaldeTec.Services.GPT;
using ZaldeTec.Services.ImportLdapGroupAndUsers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;
using ZaldeTec.Services.Interfaces.Etl;
using ZaldeTec.Services.Interfaces.Files;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.Services.MetaInformation.Implementation;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Services.RepositoryService.Filters;
using ZaldeTec.Services.RepositoryService.Helper;
using ZaldeTec.Services.SectionAccess;
using ZaldeTec.Services.SectionAccess.Interfaces;
using ZaldeTec.Services.SubDatasets;
using ZaldeTec.Services.ThemeServices;
using ZaldeTec.Services.Users;
using ZaldeTec.Services.WordAdvisors;
using ZaldeTec.Services.WordAdvisors.Interfaces;
using ZaldeTec.SessionHandlers;
using ZaldeTec.SessionHandlers.Interfaces;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Swagger.Filters;
using ZaldeTec.Transformations;
using ZaldeTec.UserAuth;
using ZaldeTec.UserAuth.Kerberos;
using ZaldeTec.UserAuth.Kerberos.Interfaces;
using ZaldeTec.UserAuth.ResponseAuthChanger;
using ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;
using ZaldeTec.UserAuth.Verifications;
using ZaldeTec.UserAuth.Verifications.Interfaces;
using ZaldeTec.ViewModels.Export;
using Swashbuckle.AspNetCore.SwaggerGen;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Infrastructure.Extensions.StartupExtensions;

/// <summary>
/// IServiceCollection <see cref="IServiceCollection"/>
/// </summary>
public static class IServiceCollectionExtensions
{
	/// <summary>
	/// Twelve cache names, each of which AddCache registers with AddFusionCache. AddCache also
	/// registers "UserInfo", which is not in this array. The field is internal, so only code in
	/// this assembly can read it, and readonly only fixes the reference: the array elements
	/// themselves can still be assigned.
	/// </summary>
	internal static readonly string[] TrackedFusionCacheNames =
	{
		"DwhQueryResults", "Variables", "RemovedFilters", "BackgroundProcesses", "HandledFormulaConfigs",
		"HandledExpressionListConfigs", "KerberosTickets", "DbContext", "DataSetMetaInformation", "UserSession",
		"UserIdByName", "RulesAudit"
	};

	/// <summary>
	/// Подключение кэша
	/// </summary>
	/// <param name="services">Services</param>
	/// <param name="cacheSettings">Settings</param>
	/// <param name="rulesGetterSettings">Rules/Audit cache settings</param>
	public static void AddCache(this IServiceCollection services, MemoryCacheSettings cacheSettings,
		RulesGetterSettings rulesGetterSettings)
	{
		//Whole runtime caching
		services.AddMemoryCache();

		//Every request caching
		services.AddSingleton<ICacheProvider, FusionCacheProvider>();

		// One options object is shared by the first seven named caches, and its constructor
		// argument becomes the default entry duration. For example, AbsoluteExpirationInMinutes =
		// 15 gives these caches a 15-minute default. UserIdByName instead gets a fixed 10 minutes.
		// RulesAudit takes its duration in seconds from rulesGetterSettings, so a value of 30
		// keeps its entries for 30 seconds.
		FusionCacheEntryOptions options = new(TimeSpan.FromMinutes(cacheSettings.AbsoluteExpirationInMinutes));

		//Query results cache
		services.AddFusionCache("DwhQueryResults")
			.WithDefaultEntryOptions(options);

		//Variables Cache
		services.AddFusionCache("Variables")
			.WithDefaultEntryOptions(options);

		//Removed Filters
		services.AddFusionCache("RemovedFilters")
			.WithDefaultEntryOptions(options);

		//BackgroundProcesses Count
		services.AddFusionCache("BackgroundProcesses")
			.WithDefaultEntryOptions(options);

		//Handled FormulaConfigs
		services.AddFusionCache("HandledFormulaConfigs")
			.WithDefaultEntryOptions(options);

		//Handled ExpressionListConfigs
		services.AddFusionCache("HandledExpressionListConfigs")
			.WithDefaultEntryOptions(options);

		//(Kerberos) Tickets cache
		services.AddFusionCache("KerberosTickets")
			.WithDefaultEntryOptions(options);

		// This cache, DataSetMetaInformation, UserSession and UserInfo are registered without
		// WithDefaultEntryOptions. Their entries therefore use FusionCache's library defaults
		// unless the code that writes an entry passes its own options.
		services.AddFusionCache("DbContext");

		services.AddFusionCache("DataSetMetaInformation");

		services.AddFusionCache("UserSession");

		//User Info cache
		services.AddFusionCache("UserInfo");

		//User id by name
		services.AddFusionCache("UserIdByName")
			.WithDefaultEntryOptions(new FusionCacheEntryOptions(TimeSpan.FromMinutes(10)));

		//Rules/Audit Caches
		services.AddFusionCache("RulesAudit")
			.WithDefaultEntryOptions(new FusionCacheEntryOptions(
				TimeSpan.FromSeconds(rulesGetterSettings.AbsoluteExpirationAuditCacheInSeconds)));
	}

	/// <summary>
	/// Подключение репозиториев
	/// </summary>
	/// <param name="services">Services</param>
	public static void AddRepository(this IServiceCollection services)
	{
		// This is the only singleton in the method. One instance serves the whole application
		// lifetime, so it must not take scoped dependencies such as a database context, because it
		// would hold on to the first scope's instance.
		services.AddSingleton<IReadOnlyFunctionsRepository, InMemoryFunctionsRepository>();
		// Scoped registrations create one instance per DI scope, which in ASP.NET Core is one per
		// HTTP request. Every consumer within the same request shares that instance.
		services.AddScoped<IDashboardItemRepository, DashboardItemRepository>();

		services.AddScoped<IApplicationRepository, ApplicationRepository>();
		services.AddScoped<IDirectoryRepository, DirectoryRepository>();
		services.AddScoped<IDashboardRepository, DashboardRepository>();
		services.AddScoped<IUserExplorationsRepository, UserExplorationsRepository>();
		services.AddScoped<IUserFiltersRepository, UserFiltersRepository>();
		// This interface is registered again in AddServices with the same implementation.
		// Whichever of those registrations is made last is the one a single resolve returns.
		services.AddScoped<IAutoSavedDashboardDataService, AutoSavedDashboardDataService>();
		services.AddScoped<IFilterBookmarksRepository, FilterBookmarksRepository>();
		services.AddScoped<IDataSetFieldRepository, DataSetFieldRepository>();
		services.AddScoped<IDataSetRepository, DataSetRepository>();
		services.AddScoped<ICustomValuesConfigsRepository, CustomValuesConfigsRepository>();
		services.AddScoped<IDimensionFiltersRepository, DimensionFiltersRepository>();
		services.AddScoped<IApplicationFilterRepository, ApplicationFilterRepository>();
		services.AddScoped<IDimensionFilterRelationshipRepository, DimensionFilterRelationshipRepository>();
		services.AddScoped<IDashboardItemDrillStateRepository, DashboardItemDrillStateRepository>();
		services.AddScoped<IDashboardItemSortRepository, DashboardItemSortRepository>();
		services.AddScoped<IDashboardItemViewSettingsRepository, DashboardItemViewSettingsRepository>();
		services.AddScoped<IDashboardItemBaseDataSettingsRepository, DashboardItemBaseDataSettingsRepository>();
		services.AddScoped<IFavouriteDashboardsRepository, FavouriteDashboardsRepository>();
		services.AddScoped<IDashboardItemTopNRepository, DashboardItemTopNRepository>();
		services.AddScoped<IDashboardItemFieldRepository, DashboardItemFieldRepository>();
		services.AddScoped<IDashboardItemFilterRepository, DashboardItemFilterRepository>();
		services.AddScoped<IDashboardItemExtraHintRepository, DashboardItemExtraHintRepository>();
		// Registered in this repository method although it maps a service interface. Lifetime and
		// resolution are the same as for the repositories around it.
		services.AddScoped<IDashboardItemExtraHintService, DashboardItemExtraHintService>();
		services.AddScoped<IExpressionApplicationReferenceRepository, ExpressionApplicationReferenceRepository>();
		services.AddScoped<IExpressionRepository, ExpressionRepository>();
		services.AddScoped<IExpressionFieldReferenceRepository, ExpressionFieldReferenceRepository>();
		services.AddScoped<IThemesRepository, ThemesRepository>();
		services.AddScoped<IEmailReportsRepository, EmailReportsRepository>();
		services.AddScoped<IVisualizationRepository, VisualizationRepository>();
		services.AddScoped<IApplicationVisualizationRepository, ApplicationVisualizationRepository>();
		services.AddScoped<IAdminSecurityRulesRepository, AdminSecurityRulesRepository>();
		services.AddScoped<IBackgroundProcessArtefactsRepository, BackgroundProcessArtefactsRepository>();
		services.AddScoped<IBackgroundProcessesRepository, BackgroundProcessesRepository>();
		services.AddScoped<IBackgroundProcessSubscriptionsRepository, BackgroundProcessSubscriptionsRepository>();
		services.AddScoped<IGeoServerSettingsRepository, GeoServerSettingsRepository>();
		services.AddScoped<IDataSourceParameterRepository, DataSourceParameterRepository>();
		services.AddScoped<IEmailReportLogRepository, EmailReportLogRepository>();
		services.AddScoped<INestedExpressionReferenceRepository, NestedExpressionReferenceRepository>();
		services.AddScoped<IGeoServerRepository, GeoServerRepository>();
		services.AddScoped<IDashboardItemConditionalFormatRepository, DashboardItemConditionalFormatRepository>();
		services.AddScoped<IConditionalDisplayRepository, ConditionalDisplayRepository>();
		services.AddScoped<IDashboardItemActionRepository, DashboardItemActionRepository>();
		services.AddScoped<IReferenceLineRepository, ReferenceLineRepository>();
		services.AddScoped<IDashboardItemDataSettingsRepository, DashboardItemDataSettingsRepository>();
		services.AddScoped<IApplicationDataSetRepository, ApplicationDataSetRepository>();
		services.AddScoped<IModelRelationshipRepository, ModelRelationshipRepository>();
		services.AddScoped<ISectionAccessTableRepository, SectionAccessTableRepository>();
		services.AddScoped<IDataSetParameterRepository, DataSetParameterRepository>();
		services.AddScoped<IDataSetTransformationRepository, DataSetTransformationRepository>();
		services.AddScoped<ISectionAccessTableRelationshipRepository, SectionAccessTableRelationshipRepository>();
		services.AddScoped<IDataTransferJobInfoRepository, DataTransferJobInfoRepository>();
		// Only the interface is registered here. The concrete DashboardItemFilterService is
		// registered separately in AddServices, so resolving the interface and resolving the class
		// in one scope give two different instances.
		services.AddScoped<IDashboardItemFilterService, DashboardItemFilterService>();
		services.AddScoped<IRestrictionRepository, RestrictionRepository>();
		services.AddScoped<IDataSourceRepository, DataSourceRepository>();
	}

	/// <summary>
	/// Подключение сервисов
	/// </summary>
	/// <param name="services">Services</param>
	/// <param name="webHostEnvironmentName">Web Host Environment</param>
	public static void AddServices(this IServiceCollection services, string webHostEnvironmentName)
	{
		// Concrete-only registration: consumers must ask for DbInitializer itself, because no
		// interface maps to it.
		services.AddScoped<DbInitializer>();
		// The concrete UsersService and IUsersService are two separate registrations. A scope that
		// resolves both gets two separate UsersService objects, so state held in one is not seen
		// through the other.
		services.AddScoped<UsersService>();
		services.AddScoped<IUsersService, UsersService>();
		services.AddScoped<ICachedCurrentScopeUserInfo, CachedCurrentScopeUserInfo>();
		services.AddScoped<BulkUserOperationsService>();
		services.AddScoped<IAppExportModelCreator, AppExportModelCreator>();
		services.AddScoped<IApplicationCreater, ApplicationCreater>();
		services.AddScoped<IApplicationGetter, ApplicationGetter>();
		services.AddScoped<IApplicationUpdater, ApplicationUpdater>();
		services.AddScoped<IApplicationDeleter, ApplicationDeleter>();
		services.AddScoped<IApplicationPublisher, ApplicationPublisher>();
		services.AddScoped<IApplicationImporter, ApplicationImporter>();
		services.AddScoped<IApplicationDuplicater, ApplicationDuplicater>();
		services.AddScoped<IDuplicateApplicationDashboardsService, DuplicateApplicationDashboardsService>();
		services.AddScoped<IApplicationService, ApplicationService>();
		services.AddScoped<IApplicationModifiedInfoService, ApplicationModifiedInfoService>();
		services.AddScoped<ApplicationManagerService>();
		// This factory calls the constructor directly, so the arguments must follow the
		// constructor's parameter order. Each GetRequiredService throws InvalidOperationException
		// when the DataSetsService is resolved if that dependency is not registered.
		// CalendarDataSetsService and DwhDataSetMetaInformationService are requested as concrete
		// classes, which binds them to their concrete-only registrations rather than to any
		// interface.
		services.AddScoped<DataSetsService>(sp => new DataSetsService(
			sp.GetRequiredService<ZaldeTecDatabaseContext>(),
			sp.GetRequiredService<ICredentialsService>(),
			sp.GetRequiredService<IStringLocalizer<SharedResource>>(),
			sp.GetRequiredService<ILogger<DataSetsService>>(),
			sp.GetRequiredService<IUsersService>(),
			sp.GetRequiredService<ISettingsService>(),
			sp.GetRequiredService<IAuditService>(),
			sp.GetRequiredService<IMapper>(),
			sp.GetRequiredService<IStringLocalizer<DataSetsApiController>>(),
			sp.GetRequiredService<IStringLocalizer<DataSourcesApiController>>(),
			sp.GetRequiredService<IBackgroundProcessing>(),
			sp.GetRequiredService<IOptions<DatabaseSettings>>(),
			sp.GetRequiredService<IAccessCheckerFacade>(),
			sp.GetRequiredService<IDataTransferJobsInfosService>(),
			sp.GetRequiredService<IDataSetRepository>(),
			sp.GetRequiredService<IWordAdvisor>(),
			sp.GetRequiredService<ISynonymGenerator>(),
			sp.GetRequiredService<IModifyExpressionService>(),
			sp.GetRequiredService<IDwhService>(),
			sp.GetRequiredService<IDirectModeValidator>(),
			sp.GetRequiredService<IApplicationRepository>(),
			sp.GetRequiredService<IRelatedEntitiesService>(),
			sp.GetRequiredService<ITransactionManager<ZaldeTecDatabaseContext>>(),
			sp.GetRequiredService<IDataHandlersService>(),
			sp.GetRequiredService<IQueryDataService>(),
			sp.GetRequiredService<ISubDatasetsService>(),
			sp.GetRequiredService<IFilterService>(),
			sp.GetRequiredService<IDwhSchemasProvider>(),
			sp.GetRequiredService<IEtlLoadingService>(),
			sp.GetRequiredService<IStringLocalizer<SharedResource>>(),
			sp.GetRequiredService<IDataSourceRepository>(),
			sp.GetRequiredService<CalendarDataSetsService>(),
			sp.GetRequiredService<ITraceEventsLogger<TraceEventsLog>>(),
			sp.GetRequiredService<DwhDataSetMetaInformationService>()
		));
		// The interface forwards to the concrete registration above, so IDataSetsService and
		// DataSetsService resolve to the same instance within a scope.
		services.AddScoped<IDataSetsService>(sp => sp.GetRequiredService<DataSetsService>());
		services.AddScoped<ISubDatasetsService, SubDatasetsService>();
		services.AddScoped<ISubDatasetLocator, BasicSubDatasetLocatorService>();
		services.AddScoped<IDataHandlersService, DataHandlersService>();
		services.AddScoped<IQueryDataService, QueryDataService>();
		// The concrete class is what the DataSetsService factory requests. Consumers of
		// ICalendarDataSetsService get the different class on the next line instead.
		services.AddScoped<CalendarDataSetsService>();
		services.AddScoped<ICalendarDataSetsService, CalendarDataSetsServiceWithCheckExisting>();
		services.AddScoped<FormulasService>();
		services.AddScoped<IFormulasService, FormulasService>();
		services.AddScoped<ICredentialsService, CredentialsService>();
		// Both GPT implementations are registered under IGptService. An IEnumerable<IGptService>
		// gets ChatGptService then YandexGptService, and a single IGptService resolves to
		// YandexGptService, the later registration.
		services.AddScoped<IGptService, ChatGptService>();
		services.AddScoped<IGptService, YandexGptService>();
		services.AddScoped<LicensesService>();
		services.AddScoped<IUserAuthService, UserAuthService>();
		services.AddScoped<FilesService>();
		services.AddScoped<IFilesService, FilesService>();
		services.AddScoped<ISecurityRuleService, SecurityRuleService>();

		// The three use cases below share the ILogStorageUseCase interface, so only an IEnumerable
		// resolve reaches all three, in the order listed.
		services.AddScoped<ILogStorageOrchestrator, LogStorageOrchestrator>();
		services.AddScoped<ILogStorageUseCase, GetLogStorageStateUseCase>();
		services.AddScoped<ILogStorageUseCase, ArchiveLogsUseCase>();
		services.AddScoped<ILogStorageUseCase, CheckOverflowUseCase>();

		// NegotiateVerificator and BearerVerificator share IAuthenticationHeaderVerificator. An
		// IEnumerable gets both in that order, and a single resolve gets BearerVerificator.
		services.AddScoped<IKerberosTicketAuthenticator, KerberosTicketAuthenticator>();
		services.AddScoped<IAuthenticationHeaderVerificator, NegotiateVerificator>();
		services.AddScoped<IAuthenticationHeaderVerificator, BearerVerificator>();
		services.AddScoped<IndexesDatabaseService>();
		services.AddScoped<DirectoriesService>();
		services.AddScoped<SharedResourcesService>();
		services.AddScoped<ISharedResourcesService, SharedResourcesService>();
		services.AddScoped<AutoSavedDashboardDataService>();
		services.AddScoped<IAutoSavedDashboardDataService, AutoSavedDashboardDataService>();
		services.AddScoped<RestrictionsService>();
		services.AddScoped<IRestrictionsService, RestrictionsService>();
		// The generic argument selects the implementation. LDAP and OpenID connector DTOs each map
		// to their own service, so these are distinct service types, not competing registrations.
		services.AddScoped<IUserConnectorService<LdapUserConnector>, LdapUserConnectorService>();
		services.AddScoped<IUserConnectorService<OpenIdUserConnectorDTO>, OpenIdUserConnectorService>();
		services.AddScoped<UserConnectorService>();
		services.AddScoped<DashboardService>();
		services.AddScoped<DashboardManagerService>();
		services.AddScoped<EtlService>();
		services.AddScoped<IEtlService, EtlService>();
		services.AddScoped<VariablesService>();
		services.AddScoped<UsefulLinksService>();
		services.AddScoped<DataSourceService>();
		services.AddScoped<IDataSourceService, DataSourceService>();
		services.AddScoped<NotesService>();
		services.AddScoped<ICultureService, CultureService>();
		services.AddScoped<EmailReportsService>();
		services.AddScoped<IEmailReportsService, EmailReportsService>();
		// The background processing abstraction is bound to HangfireService here. DataSetsService
		// receives this implementation through IBackgroundProcessing.
		services.AddScoped<IBackgroundProcessing, HangfireService>();
		services.AddScoped<IPdfService, PdfService>();
		services.AddScoped<IJwtSecurityTokenService, JwtSecurityTokenService>();
		services.AddScoped<IMessageService<string, IMailMessageRequest<MemoryStream>>, MailMessageService>();
		services.AddScoped<ISettingsService, SettingsService>();
		services.AddScoped<IFormulaFieldsService, FormulaFieldsService>();
		services.AddScoped<IModelRelationshipsConnectivityService, ModelRelationshipsConnectivityService>();
		services.AddScoped<IFormulaExpressionsService, FormulaExpressionsService>();
		services.AddScoped<IDashboardQueryService, DashboardQueryService>();
		services.AddScoped<IResourceService, ResourceService>();
		services.AddScoped<IAdminAccessRelationshipsService, AdminAccessRelationshipsService>();
		services.AddScoped<AdminSecurityRulesService>();
		services.AddScoped<ILicenseRuleService, LicenseRuleService>();
		services.AddScoped<ILicensesService, LicensesService>();
		services.AddScoped<ILicenseValidator, LicenseValidator>();
		services.AddScoped<IUserTokenService, UserTokenService>();
		services.AddScoped<UserTokenService>();
		services.AddScoped<IUsersActiveTabsService, UserActiveTabsService>();
		services.AddScoped<IUserExplorationsService, UserExplorationsService>();
		services.AddScoped<IUserFilterService, UserFilterService>();
		services.AddScoped<IApplicationFilterService, ApplicationFilterService>();
		services.AddScoped<DashboardItemFilterService>();
		services.AddScoped<VisualizationService>();
		services.AddScoped<IUserGroupRelationshipsService, UserGroupRelationshipsService>();
		services.AddScoped<IPutParticipantsInGroupsJob, PutParticipantsInGroupsJob>();
		services.AddScoped<ISendUserInfoJob, SendUserInfoJob>();
		services.AddScoped<IDataConfigService, DataConfigService>();
		services.AddScoped<ILdapCronSettingsService, LdapCronSettingsService>();
		services.AddScoped<IUserFailedAccessHandler, UserFailedAccessHandler>();
		services.AddScoped<IApplicationViewSettingsService, ApplicationViewSettingsService>();
		services.AddScoped<IAccessAuditor, AccessAuditor>();
		services.AddScoped<IGeoServersService, GeoServersService>();
		services.AddScoped<GeoServerSettingsService>();
		services.AddScoped<IUserThemesService, UserThemesService>();
		services.AddScoped<ThemesService>();
		// The three IWebService implementations on the next lines are registered under one
		// interface. An IEnumerable<IWebService> lists them as WMS, REST, then custom. A single
		// resolve returns CustomWebService.
		services.AddScoped<IWebServiceSelectionStrategy, WebServiceSelectionStrategy>();
		services.AddScoped<IWebService, WmsWebService>();
		services.AddScoped<IWebService, RestWebService>();
		services.AddScoped<IWebService, CustomWebService>();
		services.AddScoped<IGeoServerHttpConnector, GeoServerHttpConnector>();
		services.AddScoped<IHttpResponseMessageStatusInspector, HttpResponseMessageStatusInspector>();
		services.AddScoped<IAdminPageThemesService, AdminPageThemesService>();
		// Basic and Kerberos header preparers share IGeoServerAuthHeaderPreparer. The selector
		// strategy registered after them is a separate service type.
		services.AddScoped<IGeoServerAuthHeaderPreparer, GeoServerBasicAuthHeaderPreparer>();
		services.AddScoped<IGeoServerAuthHeaderPreparer, GeoServerKerberosAuthHeaderPreparer>();
		services.AddScoped<IAuthHeaderPreparerSelectorStrategy, AuthHeaderPreparerSelectorStrategy>();
		// Negotiate and Bearer response changers share IResponseAuthChanger, in that order, with
		// the selection strategy registered on its own interface.
		services.AddScoped<IResponseAuthChanger, NegotiateResponseAuthChanger>();
		services.AddScoped<IResponseAuthChanger, BearerResponseAuthChanger>();
		services.AddScoped<IResponseAuthChangerSelectionStrategy, ResponseAuthChangerSelectionStrategy>();
		services.AddScoped<IExternalTokensMemoryService, ExternalTokensMemoryService>();
		// These two are singletons: one instance for the application lifetime, shared across all
		// requests. Like the other singletons, they cannot safely capture scoped services.
		services.AddSingleton<ActiveDirectoryProvider>();
		services.AddSingleton<ITokenLifetimeService, TokenLifetimeService>();

		// The comparison is ordinal and case-sensitive. Only the exact name "Test" selects
		// TestsPersistentDataService; "test" or "Testing" fall into the first branch.
		if (webHostEnvironmentName != "Test")
		{
			services.AddSingleton<IPersistentDataService, PersistentDataService>();
		}
		else
		{
			services.AddSingleton<IPersistentDataService, TestsPersistentDataService>();
		}

		// Singleton, so one watcher instance exists per application rather than one per request.
		services.AddSingleton<IFileClusterConfigsWatcher, FileClusterConfigsWatcher>();
		services.AddScoped<ILdapProvider, LdapProvider>();
		services.AddScoped<IOpenIdProvider, OpenIdProvider>();
		services.AddScoped<ILdapUserCatalog, LdapUserCatalog>();
		services.AddScoped<IModifyExpressionService, ModifyExpressionService>();
		// Concrete-only registration. The DataSetReplacerFactory lambda below asks for this class
		// explicitly, while other consumers of IModifyExpressionService get
		// ModifyExpressionService.
		services.AddScoped<ModifyExpressionServiceWithSuppressSyntaxErrors>();
		services.AddScoped<IGetExpressionService, GetExpressionService>();
		services.AddScoped<IDimensionFilterService, DimensionFilterService>();
		services.AddScoped<IVariablesService, VariablesService>();
		services.AddScoped<IFilterBookmarkServices, FilterBookmarkServices>();
		services.AddScoped<IFilterService, FilterService>();
		services.AddScoped<IDashboardItemFieldService, DashboardItemFieldService>();
		services.AddScoped<IDashboardItemTopService, DashboardItemTopService>();
		services.AddScoped<IDashboardItemSortService, DashboardItemSortService>();
		services.AddScoped<IDashboardItemDrillStateService, DashboardItemDrillStateService>();
		services.AddScoped<ICustomValueConfigService, CustomValueConfigService>();
		services.AddScoped<ICustomValueConfigUpdater, CustomValueConfigUpdater>();
		services.AddScoped<IConditionalDisplayService, ConditionalDisplayService>();
		services.AddScoped<DashboardItemRepositoryService>();
		services.AddScoped<DashboardItemActionRepositoryService>();
		services.AddScoped<IConditionalService, ConditionalService>();
		services.AddScoped<DashboardItemDataSettingsService>();
		// Transient: every resolve of the concrete ResourceService creates a new object. This is
		// separate from the scoped IResourceService registration above, which keeps one instance
		// per scope.
		services.AddTransient<ResourceService>();
		services.AddScoped<IExcelPackageCreator, ClosedXmlExcelPackageCreator>();
		services.AddScoped<ICsvPackageCreator, CsvPackageCreator>();
		// ExportService is registered under two interfaces, here and for IExportPdfService. Each
		// registration creates its own instance, so a scope that uses both gets two ExportService
		// objects.
		services.AddScoped<IExportDataService<ExportDataConfigViewModelOld>, ExportService>();
		services.AddScoped<IDataExportPreparerFactory, DataExportPreparerFactory>();
		services.AddScoped<IExportPdfService, ExportService>();
		// Singleton PDF generator: one instance serves every request for the application lifetime.
		services.AddSingleton<IPdfGenerator, PuppeteerPdfGenerator>();
		services.AddScoped<IUserGroupService<ZaldeTec.DTOs.UserGroupDTOs.UserGroupDto>, UserGroupService>();
		services.AddScoped<IImportGroupAndUsersService, ImportLdapGroupAndUsersService>();
		services.AddScoped<IImportUserService, ImportUserService>();
		services.AddScoped<IUserMediator, UserMediator>();
		services.AddScoped<ISettingsMediator, SettingsMediator>();
		services.AddScoped<IUserGroupRelationshipMediator, UserGroupRelationshipMediator>();
		services.AddScoped<IPublisherFactory, PublishersBaseFactory>();
		services.AddScoped<IShadowTablesCleanable, ShadowTablesCleaner>();
		services.AddScoped<ISectionAccessTablesCleanable, SectionAccessTablesCleaner>();
		services.AddScoped<ShadowTablesSchemaNameActualizer>();
		services.AddScoped<WarningsCollectingService>();
		services.AddScoped<IWarningsCollectingService, WarningsCollectingService>();
		services.AddScoped<IEmailInfoService, EmailInfoService>();
		services.AddScoped<ILogStoragesService, LogStoragesService>();
		// Both measurers share ILogStorageMeasurer. An IEnumerable resolve returns the CEF file
		// measurer first and the tables measurer second.
		services.AddScoped<ILogStorageMeasurer, LogStorageCefFileMeasurer>();
		services.AddScoped<ILogStorageMeasurer, LogStorageTablesMeasurer>();
		services.AddScoped<IHistoryLogStorageSizesService, HistoryLogStorageSizesService>();
		services.AddScoped<ZaldeTecLogFilesArchiver>();
		services.AddScoped<IRequestId, RequestId>();
		services.AddScoped<IBackgrounJobStorageKeeper, BackgrounJobStorageKeeper>();
		// The strategy is keyed by ProcessType. The two IPdfToArchiveFileExporter implementations
		// registered next are both available through IEnumerable, in the order listed.
		services.AddScoped<ISelectionStrategy<IPdfToArchiveFileExporter, ProcessType>,
			PdfToArchiveFileExporterSelectionStrategy>();
		services.AddScoped<IPdfToArchiveFileExporter, PdfToArchiveFileExporter>();
		services.AddScoped<IPdfToArchiveFileExporter, BackgroundPdfToArchiveFileExporter>();
		services.AddScoped<IFilesArchiver, FilesArchiver>();
		// As with the PDF exporters, the plain and background variants share one interface. Their
		// selection strategy is a separate registration keyed by ProcessType.
		services.AddScoped<IApplicationsDataToArchiveFileExporter, ApplicationsDataToArchiveFileExporter>();
		services.AddScoped<IApplicationsDataToArchiveFileExporter, BackgroundApplicationsDataToArchiveFileExporter>();
		services.AddScoped<ISelectionStrategy<IApplicationsDataToArchiveFileExporter, ProcessType>,
			ApplicationsDataToArchiveFileExporterSelectionStrategy>();
		services.AddScoped<IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto>,
			DataSourceExternalServicesAuthenticationTypeExtractor>();
		services.AddScoped<IBackgroundProcessArtefactsService, BackgroundProcessArtefactsService>();
		services.AddScoped<IBackgroundProcessesService, BackgroundProcessesService>();
		services.AddScoped<IApplicationDataContainer, ApplicationDataContainer>();
		services.AddScoped<ITraceEventsLoggingConfiguration, NLogTraceEventsLoggingConfiguration>();
		// The factory builds the logger by hand so it can pass options holding this scope's
		// request id. GetService for the logger and for the stats provider returns null instead of
		// throwing if they are not registered. IRequestId and the logging configuration are
		// required. IFusionCacheStatsProvider is registered later in this method, which works
		// because the lambda runs only on resolve, after the container is built.
		services.AddScoped<IHttpRequestLogger<TraceEventsLog>, TraceEventsLogger>(localServices =>
		{
			var logger = localServices.GetService<ILogger<TraceEventsLogger>>();
			// The id value is read once, when the logger is constructed. It is scoped like the
			// logger, so every entry from one request carries that request's id.
			var requestId = localServices.GetRequiredService<IRequestId>().Value;
			var loggingSettings = localServices.GetRequiredService<ITraceEventsLoggingConfiguration>();
			var cacheStatsProvider = localServices.GetService<IFusionCacheStatsProvider>();

			var logWriterOptions = new TraceEventsLogger.TraceEventsLoggerOptions
				{RequestId = requestId};
			return new TraceEventsLogger(logger, logWriterOptions, loggingSettings, cacheStatsProvider);
		});
		// The forwarding makes ITraceEventsLogger<TraceEventsLog> return the same scoped instance
		// as IHttpRequestLogger<TraceEventsLog>, which DataSetsService receives. It uses
		// GetService, so the result would be null rather than an exception if the target were not
		// registered.
		services.AddScoped<ITraceEventsLogger<TraceEventsLog>>(
			f => f.GetService<IHttpRequestLogger<TraceEventsLog>>());

		//Clickhouse
		services.AddScoped<IKerberosTicketProvider, KerberosTicketProviderService>();
		// Scoped factories, so each request gets its own factory instance. Any pooling across
		// requests would have to live inside the factory or the libraries it uses.
		services.AddScoped<IClickhouseConnectionFactory, ClickhouseConnectionFactory>();
		services.AddScoped<IClickhouseVersionChecker, ClickhouseVersionChecker>();
		services.AddScoped<IDbConnectionsFactory, DBConnectionsFactory>();
		services.AddScoped<IAccessCheckerFacade, AccessCheckerFacade>();
		services.AddScoped<IIncludeService, IncludeService>();
		services.AddScoped<IAccessCheckerFactory, AccessCheckerFactory>();
		// TicketUserAccessor is registered separately under three interfaces. A scope that
		// resolves all three gets three distinct TicketUserAccessor objects, not one shared
		// instance.
		services.AddScoped<ITicketUserProvider, TicketUserAccessor>();
		services.AddScoped<ITicketUserValidator, TicketUserAccessor>();
		services.AddScoped<ITicketUserAccessChecker, TicketUserAccessor>();
		services.AddScoped<IAccessCheckerRulesGetter, AccessCheckerRulesGetter>();

		services.AddScoped<IEtlLoadingService, EtlLoadingService>();
		services.AddScoped<IEtlReloadingLoggerFactory, EtlReloadingLoggerFactory>();
		services.AddScoped<IDataTransferJobsInfosService, DataTransferJobsInfosService>();
		services.AddScoped<IEtlTransformationsService, EtlTransformationsService>();
		services.AddScoped<ISchemaAdapterFactory, SchemaAdapterFactory>();
		services.AddScoped<SchemaBrowserService>();
		// Both schema browser interfaces forward to the single concrete registration, so they
		// share one SchemaBrowserService per scope.
		services.AddScoped<ISchemaBrowserService>(sp => sp.GetRequiredService<SchemaBrowserService>());
		services.AddScoped<IDwhSchemaBrowserService>(sp => sp.GetRequiredService<SchemaBrowserService>());
		services.AddScoped<IMetaInformationService<List<LowCardinalityMetaInformationDTO>>,
			LowCardinalityMetaInformationService>();

		services.AddScoped<ITransformationFactory, TransformationFactory>();
		services.AddScoped<IUrlFilterService, UrlFiltersService>();
		services.AddScoped<IZaldeTecContextSequenceService, ZaldeTecContextSequenceService>();
		services.AddScoped<IConditionalFormatService, ConditionalFormatService>();
		services.AddScoped<IReferenceLineService, ReferenceLineService>();
		services.AddScoped<IDwhService, DwhService>();
		services.AddScoped<IUserSessionManager, UserSessionManager>();
		services.AddScoped<ISectionAccessTablesService, SectionAccessTablesService>();
		services.AddScoped<IDirectModeValidator, DirectModeValidator>();
		// The concrete DwhDataSetMetaInformationService is what DataSetsService receives. The
		// IStorableMetaInformationService mapping further down is a separate registration and
		// creates its own instance.
		services.AddScoped<DwhDataSetMetaInformationService>();
		services.AddScoped<DirectDataSetMetaInformationService>();
		services.AddScoped<IDataSetMetaInformationServiceFactory, DataSetMetaInformationServiceFactory>();
		services.AddScoped<DwhMetaInformationHandler>();
		services.AddScoped<DwhTempTableMetaInformationHandler>();
		services.AddScoped<DataBaseMetaInformationHandler>();
		services.AddScoped<IDataBaseMetaInformationHandlerFactory, DataBaseMetaInformationHandlerFactory>();
		// Maps the storable interface for DataSetMetaInformationDTO to the DWH implementation.
		// This object is distinct from the concrete DwhDataSetMetaInformationService registered
		// above, even within the same scope.
		services
			.AddScoped<IStorableMetaInformationService<DataSetMetaInformationDTO>,
				DwhDataSetMetaInformationService>();
		services.AddScoped<IEtlQueryDataService, EtlQueryDataService>();
		services.AddScoped<IDataConnectionHandlerFactory, DataConnectionHandlerFactory>();
		services.AddScoped<IDatabaseQueryHandlerFactory, DatabaseQueryHandlerFactory>();
		services.AddScoped<ISessionHandlerFactory, SessionHandlerFactory>();
		services.AddScoped<IApplicationConverter, ApplicationConverter>();
		services.AddScoped<IRestrictionConverter, RestrictionConverter>();
		services.AddScoped<ICommonConverter, CommonConverter>();
		services.AddScoped<IThemesConverter, ThemesConverter>();
		services.AddScoped<IRelatedEntitiesService, RelatedEntitiesService>();
		services.AddScoped<IUserFilterHistoryService, UserFilterHistoryService>();
		// The transaction manager is closed over the application's database context type, so
		// DataSetsService and others resolve it with that exact generic argument.
		services.AddScoped<ITransactionManager<ZaldeTecDatabaseContext>, TransactionManager<ZaldeTecDatabaseContext>>();
		services.AddScoped<ModelService>();
		// The access-checking proxy is built around ModelRelationshipsOmitServiceProxy, resolved
		// as a concrete class, plus the access checker facade, database context, logger and
		// current user provider. Resolving it also resolves the omit proxy within the same scope.
		services.AddScoped<ModelRelationshipsAccessCheckingServiceProxy>(sp =>
			new ModelRelationshipsAccessCheckingServiceProxy(
				sp.GetRequiredService<ModelRelationshipsOmitServiceProxy>(),
				sp.GetRequiredService<IAccessCheckerFacade>(),
				sp.GetRequiredService<ZaldeTecDatabaseContext>(),
				sp.GetRequiredService<ILogger<ModelRelationshipsAccessCheckingServiceProxy>>(),
				sp.GetRequiredService<ICurrentUserProvider>()
			));
		services.AddScoped<ModelRelationshipsAdminServiceProxy>();
		services.AddScoped<ModelRelationshipsOmitServiceProxy>();
		// IModelRelationshipsService resolves to the selection proxy. The concrete proxies and raw
		// or shadow services around it are only reachable by asking for their class names.
		services.AddScoped<IModelRelationshipsService, ModelRelationshipsSelectionServiceProxy>();
		services.AddScoped<ModelRelationshipsServiceSelectionStrategy>();
		// The strategy is forwarded for two different ISelectionStrategy closed types keyed by
		// RelationshipTypeUsedInModel. Both resolve to the single
		// ModelRelationshipsServiceSelectionStrategy instance of the scope.
		services
			.AddScoped<ISelectionStrategy<IModelRelationshipsService, RelationshipTypeUsedInModel>>(sp =>
				sp.GetRequiredService<ModelRelationshipsServiceSelectionStrategy>());
		services
			.AddScoped<ISelectionStrategy<IInvalidRelationshipSearchable, RelationshipTypeUsedInModel
			>>(sp => sp.GetRequiredService<ModelRelationshipsServiceSelectionStrategy>());
		services.AddScoped<ModelRelationshipsRawService>();
		services.AddScoped<ModelRelationshipsShadowService>();
		services.AddScoped<IDeterminableRelationshipTypeInModel, ModelRelationshipTypeService>();
		// The factory is built by hand so that it receives
		// ModifyExpressionServiceWithSuppressSyntaxErrors where other services get
		// IModifyExpressionService. The argument order must match the DataSetReplacerFactory
		// constructor.
		services.AddScoped<IDataSetReplacerFactory>(sp =>
			new DataSetReplacerFactory(
				sp.GetRequiredService<ZaldeTecDatabaseContext>(),
				sp.GetRequiredService<ICalendarDataSetsService>(),
				sp.GetRequiredService<IDataSetsService>(),
				sp.GetRequiredService<ModifyExpressionServiceWithSuppressSyntaxErrors>(),
				sp.GetRequiredService<IDashboardItemFieldService>(),
				sp.GetRequiredService<IDimensionFilterService>(),
				sp.GetRequiredService<IUserSessionManager>(),
				sp.GetRequiredService<IStringLocalizer<DataSetsApiController>>()
			)
		);
		// Concrete-only registration, separate from the IDataSetReplacerFactory mapping above.
		services.AddScoped<DuplicatedDataSetReplacerFactory>();
		services.AddScoped<IMetaInfoService, MetaInfoService>();
		// Current-user lookups go through IUsersService. The chain is ICurrentUserProvider, then
		// IUsersService, then UsersService, so both interfaces share one UsersService per scope.
		// That object is separate from the concrete-only UsersService registration.
		services.AddScoped<ICurrentUserProvider>(sp => sp.GetRequiredService<IUsersService>());
		services.AddScoped<CurrentUserSwitcherProviderProxy>();
		services.AddScoped<IDwhSchemasProvider, DwhSchemasProvider>();
		services.AddScoped<IDataSetLoadCheckable, DataSetLoadChecker>();
		services.AddScoped<ISectionAccessTablesFacade, SectionAccessTablesFacade>();
		services.AddScoped<ISynonymGenerator, SynonymGenerator>();
		services.AddScoped<IWordAdvisor, BaseWordAdvisor>();
		// Singleton factory: one instance for the application lifetime, so it must not hold scoped
		// state.
		services.AddSingleton<ResourceQueryFilterFactory>();
		services.AddScoped<ISecurityRuleCacheService, SecurityRuleCacheService>();
		// Singleton validator, shared by all requests.
		services.AddSingleton<IVariableTitleValidator, VariableTitleValidatorByChars>();
		services.AddScoped<IBackgroundServerManagerService, BackgroundServerManagerService>();
		services.AddScoped<IBackgroundHostedServiceKeeper, BackgroundHostedServiceKeeper>();
		services.AddScoped<ISectionAccessQueryBuilder, SectionAccessQueryBuilder>();
		// Singleton stats provider. The TraceEventsLogger factory above reads it through
		// GetService, so each request's logger gets this same instance.
		services.AddSingleton<IFusionCacheStatsProvider, FusionCacheStatsProvider>();
	}

	/// <summary>
	/// Подключение Swagger
	/// </summary>
	/// <param name="services">Services</param>
	/// <param name="includeInternalApi">Указывать ли внутренние методы API в документации</param>
	public static void AddSwagger(this IServiceCollection services, bool includeInternalApi)
	{
		// All Swagger settings live in this one options callback. Swashbuckle runs it when
		// SwaggerGen options are first built, not at the time of this call.
		services.AddSwaggerGen(
			options =>
			{
				options.EnableAnnotations();
				// Schema ids combine the type's namespace with CSharpName, then turn any '+' into
				// '.'. Types with the same simple name in different namespaces therefore get
				// distinct ids.
				options.CustomSchemaIds(type => (type.Namespace + "." + type.CSharpName()).Replace("+", "."));
				// The four schema filters run on each generated schema, and the document filter
				// runs once on the finished document.
				options.SchemaFilter<EnumTypesSchemaFilter>();
				options.SchemaFilter<JsonStringEnumSchemaFilter>();
				options.SchemaFilter<OptionSchemaFilter>();
				options.SchemaFilter<ExternalDashboardSortPropertiesSchemaFilter>();
				options.DocumentFilter<EnumTypesDescriptionDocumentFilter>();

				// The internal "v0" document is defined only when includeInternalApi is true. The
				// "external" document below is always defined.
				if (includeInternalApi)
				{
					// The description embeds AppHelper.GetAppVersion(), evaluated when this
					// callback runs. The version shown is the one current at startup.
					options.SwaggerDoc("v0", new OpenApiInfo
					{
						Version = "v0",
						Title = "ZALDETEC API",
						Description =
							$"Версия ZALDETEC: {AppHelper.GetAppVersion()}\n\nВсе параметры, передаваемые методам API, проверяются на наличие и правильность значений.\n\nВсе данные, поступающие от клиентов API, валидируются, фильтруются и очищаются на стороне системы.\n\nДанные, поступившие от клиента API, не конкатенируются и не используются в неизменном виде в SQL/NoSQL/LDAP запросах, командах на операционной системе, XML парсерах, ORM (Object Relational Mapping) или ODM (Object Document Mapper).\n\nОтветы API содержат только те данные, которые запрошены и отображаются клиентским приложением.\n\nЕсли методы могут отдавать большое количество записей, такие методы предполагают постраничную выдачу данных. Для этого в запросе можно контролировать количество записей, выдаваемых в запросе, через указание номера страницы и количества записей на страницу.\n\nСистема отвечает только на методы, описанные в настоящей документации. Никакие другие методы работать не будут.\n\nДоступ ко всем методам ZALDETEC API осуществляется по токену, который можно получить методом /token (см. POST /api/v0/Token).\n\nПолученный токен следует указывать в заголовках HTTP запросах в параметре Authorization.\n\n        Authorization: Bearer TOKEN\n\nСистема не принимает JWT-токены, сгенерированные другими системами.\n\nРекомендуется взаимодействие с сервером по каналу HTTPS, в котором данные шифруются на базе SSL.\n\nНа все действия осуществляется проверка доступа пользователя, от имени которого поступает вызов API метода. В случае отсутствия необходимого доступа в ответ на вызов приходит ответ с ошибкой HTTP 403.\n\nМетоды API, отвечающие за административные действия, доступы только пользователям с ролями администратора.",
						TermsOfService = new Uri("https://vendor.example/include/licenses_detail.php"),
						Contact = new OpenApiContact
						{
							Name = "EVVIVIO Support",
							Email = "help@vendor.example",
							Url = new Uri("https://chat.vendor.example/support")
						}
					});
				}

				// The external document is always registered. Which operations it contains is
				// decided by DocInclusionPredicate further down.
				options.SwaggerDoc("external", new OpenApiInfo {Title = "ZALDETEC External API", Version = "v0"});

				// Declares an HTTP bearer scheme named "Bearer". The requirement below refers to
				// it by that id, so the two strings must stay identical.
				options.AddSecurityDefinition("Bearer",
					new OpenApiSecurityScheme
					{
						In = ParameterLocation.Header,
						Description = "Please enter a valid token",
						Name = "Authorization",
						Type = SecuritySchemeType.Http,
						BearerFormat = "JWT",
						Scheme = "Bearer"
					});

				// A global requirement: every operation in every generated document is marked as
				// needing the Bearer token. There is no per-endpoint opt-out here.
				options.AddSecurityRequirement(new OpenApiSecurityRequirement
				{
					{
						new OpenApiSecurityScheme
						{
							// Scopes are given as an empty array, since the OpenAPI scope list
							// only applies to OAuth2 and OpenID Connect schemes, not to HTTP
							// bearer.
							Reference = new OpenApiReference
							{
								Type = ReferenceType.SecurityScheme,
								Id = "Bearer"
							}
						},
						Array.Empty<string>()
					}
				});

				//Комин
				var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
				// GetExecutingAssembly returns the assembly that holds this code, so the XML file
				// read is this infrastructure assembly's documentation file from the application
				// base directory, not the entry assembly's.
				var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
				// The false argument leaves controller-level XML summaries out, so they are not
				// used as tag descriptions.
				options.IncludeXmlComments(xmlPath, false);

				options.OperationFilter<AccessesDescriptionOperationFilter>();
				options.OperationFilter<ApiTypeDescriptionOperationFilter>();
				// Tag choice goes in this order. A GroupName "Reports" gives the tag ["Reports"].
				// Otherwise, a controller action with [Tags("A","B")] gives ["A","B"]. Otherwise
				// the controller name is used, for example "DataSets" for DataSetsController. An
				// endpoint with no GroupName that is not a controller action throws
				// InvalidOperationException.
				options.TagActionsBy(api => api.GroupName != null
					? new[] {api.GroupName}
					: api.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor
						? controllerActionDescriptor.EndpointMetadata
							  .OfType<TagsAttribute>().FirstOrDefault()?.Tags.ToArray() ??
						  new[] {controllerActionDescriptor.ControllerName}
						: throw new InvalidOperationException("Unable to determine tag for endpoint."));
				// Decides, for each document and each API description, whether the operation
				// appears in it. Descriptions without a backing MethodInfo are excluded from every
				// document.
				options.DocInclusionPredicate((docName, apiDesc) =>
				{
					if (!apiDesc.TryGetMethodInfo(out _))
						return false;

					// The path is lowercased so the prefix test ignores case. For example,
					// "API/External/v0/Items" becomes "api/external/v0/items". A null RelativePath
					// becomes an empty string and so never counts as external.
					var actionName = (apiDesc.RelativePath?.ToLowerInvariant() ?? "");
					// The external document takes only paths starting with "api/external/v0/". The
					// trailing slash means "api/external/v0" on its own does not match.
					if (docName == "external")
						return actionName.StartsWith("api/external/v0/");

					// The "v0" document takes every non-external path, but only when
					// includeInternalApi is true. Each operation therefore appears in at most one
					// of the two documents.
					return includeInternalApi && !actionName.StartsWith("api/external/v0/");
				});
			});
	}

	/// <summary>
	/// Builds a readable type name for schema ids, recursing into element and generic argument
	/// types. For example, int[] gives "System.Int32[]", int? gives "System.Int32?", and
	/// List&lt;int&gt; gives "System.Collections.Generic.List&lt;System.Int32&gt;".
	/// </summary>
	static string CSharpName(this Type type)
	{
		if (type.IsArray)
		{
			// Arrays recurse on the element type and append "[]", so int[][] gives
			// "System.Int32[][]".
			return $"{type.GetElementType().CSharpName()}[]";
		}

		// Nullable<T> is handled before the general generic path so that it prints as "T?" rather
		// than "System.Nullable<T>".
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
		{
			return $"{type.GetGenericArguments().First().CSharpName()}?";
		}

		var sb = new StringBuilder();
		// FullName includes the namespace and marks nesting with '+', which is replaced here.
		// Outer+Inner in namespace Ns becomes "Ns.Outer.Inner".
		var nonGenericCsharpName = type.FullName?.Replace('+', '.');

		if (!type.IsGenericType)
		{
			return nonGenericCsharpName;
		}

		// The FullName of a closed generic type continues with a backtick, the arity and the
		// bracketed argument list, as in "System.Collections.Generic.List`1[[...]]". Cutting at
		// the first backtick keeps "System.Collections.Generic.List".
		sb.Append(nonGenericCsharpName.Substring(0, nonGenericCsharpName.IndexOf('`')));

		sb.Append("<");
		// Each generic argument is rendered recursively and joined with ", ".
		// Dictionary<string,int> therefore gives
		// "System.Collections.Generic.Dictionary<System.String, System.Int32>".
		sb.Append(string.Join(", ", type.GetGenericArguments().Select(t => t.CSharpName())));
		sb.Append(">");

		return sb.ToString();
	}
}
