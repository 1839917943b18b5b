/*
 * Registers the application's dependency-injection graph and its OpenAPI (Swagger) setup as
 * extension methods on IServiceCollection, to be called during startup before the service provider
 * is built. AddCache registers the in-process memory cache and a set of named FusionCache
 * instances. AddRepository and AddServices map interfaces to implementations, mostly with scoped
 * lifetimes. AddSwagger configures document generation with an always-present external document
 * and an optional internal one, split by route prefix. Several interfaces get more than one
 * implementation, so a consumer receives either the last registration, when injected singly, or
 * all of them, when it asks for an IEnumerable; some consumers choose through a selection strategy
 * keyed on an enum. CSharpName is a recursive helper that builds readable type names for schema
 * IDs.
 */
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Localization;
using Microsoft.OpenApi.Models;
using System.Security.Cryptography;
using System.Net;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Http.Features;
using System.Reflection;
using ZaldeTec.DatabaseContext;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Services;
using ZALDETEC.ExternalUserImport.DTO;
using Swashbuckle.AspNetCore.SwaggerGen;
using ZaldeTec.Services.Interfaces;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces;
using System.DirectoryServices.AccountManagement;
using System.Transactions;
using System.DirectoryServices;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZiggyCreatures.Caching.Fusion;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Export.PackageCreators;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.ExportPDF.Extension;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Services.ImportLdapGroupAndUsers;
using ZaldeTec.Services.UserAccess;
using ZALDETEC.ExternalUserImport;
using ZaldeTec.Connectors.GeoServer.HTTP.Auth;
using ZaldeTec.Connectors.GeoServer.HTTP.WebServices;
using ZaldeTec.Connectors.GeoServer.HTTP.Auth.SelectionStrategy;
using ZaldeTec.Connectors.GeoServer.HTTP;
using ZaldeTec.Connectors.GeoServer.HTTP.WebServices.SelectionStrategy;
using ZaldeTec.Clickhouse;
using ZaldeTec.ClickHouse.Dependencies;
using ZaldeTec.SessionHandlers;
using ZaldeTec.Transformations;
using ZaldeTec.Services.Etl.ShadowTables;
using ZaldeTec.Export.PackageCreators.Interfaces;
using ZaldeTec.Export.Exporters;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.Export.Exporters.ApplicationsDataToArchiveFileExporters;
using ZaldeTec.DataHandlers.MetaInformation.Implemenation;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Access;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;
using ZaldeTec.Services.MetaInformation.Implementation;
using ZaldeTec.Infrastructure.Helpers.DirectModeValidation;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.LogStorages.Measurers;
using ZaldeTec.NLog;
using ZaldeTec.SelectionStrategies;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.MetaInformation.Implemenation;
using ZaldeTec.ETL.Providers.Implementations;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.Services.AppModels.DataSetReplacers;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.Mediators;
using ZaldeTec.Infrastructure.Settings;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.SessionHandlers.Interfaces;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Core.Interfaces.Services.Emails;
using ZaldeTec.Mails.Services;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.UserAuth.ResponseAuthChanger;
using ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;
using ZaldeTec.Services.AuditArchivingServices;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.AuditArchivingServices.UseCases;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Export.EventsPublishers;
using ZaldeTec.Services.Files;
using ZaldeTec.Services.Users;
using ZaldeTec.NLog.Interfaces;
using ZaldeTec.NLog.Services.Interfaces;
using ZaldeTec.UserAuth.Kerberos;
using ZaldeTec.UserAuth.Kerberos.Interfaces;
using ZaldeTec.UserAuth.Verifications;
using ZaldeTec.UserAuth.Verifications.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.Connectors.ExternalServices.HttpClientHandlers;
using ZaldeTec.Services.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;
using ZaldeTec.Services.BackgroundProcesses.Keepers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure;
using ZaldeTec.UserAuth.ResponseAuthChanger;
using ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;
using ZaldeTec.Connectors.ExternalServices.HttpClientHandlers;
using ZaldeTec.Connectors.ExternalServices;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Connectors.ExternalServices.HttpResponseMessageStatusCheckers;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Connectors.ExternalServices.ExternalServiceSettingsProviders;
using static ZaldeTec.NLog.Layouts.ZaldeTecCefLayout;
using ZaldeTec.NLog.Layouts;

namespace ZaldeTec.Infrastructure.Extensions.StartupExtensions;

/// <summary>
/// None of these methods keep state. Each call only appends service descriptors to the collection
/// it is given, so calling a Microsoft DI Add method twice for the same service adds a second
/// descriptor rather than replacing the first.
/// </summary>
public static class IServiceCollectionExtensions
{
    /// <summary>
    /// AbsoluteExpirationInMinutes is the one duration shared by seven named caches. For example, a
    /// value of 15 gives every entry written to those caches a default lifetime of 15 minutes,
    /// unless the write passes its own entry options. Consumers reach a named cache by the exact
    /// string used here, so renaming a cache means changing every lookup that uses the old name.
    /// </summary>
    public static void AddCache(this IServiceCollection services, MemoryCacheSettings cacheSettings)
    {
        // Registers IMemoryCache for services that inject it directly. It is a separate
        // registration from the named FusionCache instances below.
        services.AddMemoryCache();

        // The FusionCacheEntryOptions constructor that takes a TimeSpan sets the entry duration.
        // One options object is built here and handed to each cache below that calls
        // WithDefaultEntryOptions.
        var opts = new FusionCacheEntryOptions(TimeSpan.FromMinutes(cacheSettings.AbsoluteExpirationInMinutes));

        // Each AddFusionCache call registers a cache under its own name. WithDefaultEntryOptions
        // makes the configured duration apply to any write on that cache that supplies no options
        // of its own.
        services.AddFusionCache("DwhQueryResults")
            .WithDefaultEntryOptions(opts);

        services.AddFusionCache("Variables")
            .WithDefaultEntryOptions(opts);

        services.AddFusionCache("RemovedFilters")
            .WithDefaultEntryOptions(opts);

        services.AddFusionCache("BackgroundProcesses")
            .WithDefaultEntryOptions(opts);

        services.AddFusionCache("HandledFormulaConfigs")
            .WithDefaultEntryOptions(opts);

        services.AddFusionCache("HandledExpressionListConfigs")
            .WithDefaultEntryOptions(opts);

        // Cached tickets share the configured lifetime with the other six caches, so changing the
        // setting also changes how long a cached ticket stays reusable.
        services.AddFusionCache("KerberosTickets")
            .WithDefaultEntryOptions(opts);

        // This cache and the two after it are registered without WithDefaultEntryOptions. Their
        // entries therefore fall back to the library's built-in default duration, unless each
        // write supplies its own options.
        services.AddFusionCache("DbContext");

        services.AddFusionCache("DataSetMetaInformation");

        services.AddFusionCache("UserSession");
    }

    /// <summary>
    /// Maps repository interfaces to implementations. Every registration after the first is scoped.
    /// Within one request scope, each consumer of a given interface, such as IDashboardRepository,
    /// receives the same instance, and the next scope gets a new one.
    /// </summary>
    public static void AddRepository(this IServiceCollection services)
    {
        // This repository is a singleton: one instance lives for the whole application and is
        // shared by all requests and threads. It must therefore not take scoped services, such as
        // the repositories below, as constructor dependencies; the container's scope validation
        // rejects that when it is enabled.
        services.AddSingleton<ZaldeTec.Repositories.Interfaces.IReadOnlyFunctionsRepository, ZaldeTec.Repositories.Implementation.InMemoryFunctionsRepository>();

        // These two interfaces, like several below, resolve through the using directives at the
        // top rather than being fully qualified. Moving such an interface to another namespace
        // needs a matching using here.
        services.AddScoped<IDashboardItemRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemRepository>();
        services.AddScoped<IApplicationRepository, ZaldeTec.Repositories.Implementation.Applications.ApplicationRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Directory.IDirectoryRepository, ZaldeTec.Repositories.Implementation.Directory.DirectoryRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IUserExplorationsRepository, ZaldeTec.Repositories.Implementation.Dashboard.UserExplorationsRepository>();
        services.AddScoped<IUserFiltersRepository, ZaldeTec.Repositories.Implementation.Filters.UserFiltersRepository>();
        // IAutoSavedDashboardDataService is also registered in AddServices. For a single
        // injection, whichever of the two registrations is added later decides the implementation;
        // an IEnumerable injection yields both.
        services.AddScoped<IAutoSavedDashboardDataService, AutoSavedDashboardDataService>();

        /*dashboard*/
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Applications.IFilterBookmarksRepository, ZaldeTec.Repositories.Implementation.Filters.FilterBookmarksRepository>();

        services.AddScoped<ZaldeTec.Repositories.Interfaces.DataSet.IDataSetFieldRepository, ZaldeTec.Repositories.Implementation.DataSet.DataSetFieldRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.DataSet.IDataSetRepository, ZaldeTec.Repositories.Implementation.DataSet.DataSetRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.ICustomValuesConfigsRepository, ZaldeTec.Repositories.Implementation.Dashboard.CustomValuesConfigsRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDimensionFiltersRepository, ZaldeTec.Repositories.Implementation.Filters.DimensionFiltersRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Applications.IApplicationFilterRepository, ZaldeTec.Repositories.Implementation.Filters.ApplicationFilterRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.DimensionFitler.IDimensionFilterRelationshipRepository, ZaldeTec.Repositories.Implementation.Filters.DimensionFilterRelationshipRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemDrillStateRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemDrillStateRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemSortRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemSortRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemViewSettingsRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemViewSettingsRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemBaseDataSettingsRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemBaseDataSettingsRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IFavouriteDashboardsRepository, ZaldeTec.Repositories.Implementation.Dashboard.FavouriteDashboardsRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemTopNRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemTopNRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemFieldRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemFieldRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemFilterRepository, ZaldeTec.Repositories.Implementation.Filters.DashboardItemFilterRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemExtraHintRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemExtraHintRepository>();
        // This service is registered beside its repository and has the same scoped lifetime, so
        // within one scope it and any other consumer share one repository instance.
        services.AddScoped<IDashboardItemExtraHintService, ZaldeTec.Services.RepositoryService.DashboardItemExtraHintService>();

        /*expression*/
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Exppression.IExpressionApplicationReferenceRepository, ZaldeTec.Repositories.Implementation.Exppression.ExpressionApplicationReferenceRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Exppression.IExpressionRepository, ZaldeTec.Repositories.Implementation.Exppression.ExpressionRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Exppression.IExpressionFieldReferenceRepository, ZaldeTec.Repositories.Implementation.Exppression.ExpressionFieldReferenceRepository>();
        /*theme*/
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Themes.IThemesRepository, ZaldeTec.Repositories.Implementation.Themes.ThemesRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.EmailReports.IEmailReportsRepository, ZaldeTec.Repositories.Implementation.EmailReports.EmailReportsRepository>();

        //visualizations settings
        services.AddScoped<ZaldeTec.Repositories.Interfaces.VisualizationsSettings.IVisualizationRepository, ZaldeTec.Repositories.Implementation.VisualizationsSettings.VisualizationRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.VisualizationsSettings.IApplicationVisualizationRepository, ZaldeTec.Repositories.Implementation.VisualizationsSettings.ApplicationVisualizationRepository>();

        services.AddScoped<ZaldeTec.Repositories.Interfaces.Admin.IAdminSecurityRulesRepository, ZaldeTec.Repositories.Implementation.Admin.AdminSecurityRulesRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.BackgroundProcesses.IBackgroundProcessArtefactsRepository, ZaldeTec.Repositories.Implementation.BackgroundProcesses.BackgroundProcessArtefactsRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.BackgroundProcesses.IBackgroundProcessesRepository, ZaldeTec.Repositories.Implementation.BackgroundProcesses.BackgroundProcessesRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.BackgroundProcesses.IBackgroundProcessSubscriptionsRepository, ZaldeTec.Repositories.Implementation.BackgroundProcesses.BackgroundProcessSubscriptionsRepository>();
        // The GeoServer settings repository and the GeoServer repository below are separate scoped
        // registrations. Each interface gets its own instance per scope.
        services.AddScoped<ZaldeTec.Repositories.Interfaces.VisualizationsSettings.IGeoServerSettingsRepository, ZaldeTec.Repositories.Implementation.VisualizationsSettings.GeoServerSettingsRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.DataSource.IDataSourceParameterRepository, ZaldeTec.Repositories.Implementation.DataSource.DataSourceParameterRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.EmailReports.IEmailReportLogRepository, ZaldeTec.Repositories.Implementation.EmailReports.EmailReportLogRepository>();
        // Ticket records are stored through this scoped repository, separately from the
        // "KerberosTickets" named cache set up in AddCache.
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Kerberos.IUserKerberosTicketRepository, ZaldeTec.Repositories.Implementation.Kerberos.UserKerberosTicketRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Exppression.INestedExpressionReferenceRepository, ZaldeTec.Repositories.Implementation.Exppression.NestedExpressionReferenceRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.VisualizationsSettings.IGeoServerRepository, ZaldeTec.Repositories.Implementation.VisualizationsSettings.GeoServerRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IDashboardItemConditionalFormatRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemConditionalFormatRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IConditionalDisplayRepository, ZaldeTec.Repositories.Implementation.Dashboard.ConditionalDisplayRepository>();
        services.AddScoped<ZaldeTec.Repositories.Implementation.Action.IDashboardItemActionRepository, ZaldeTec.Repositories.Implementation.Action.DashboardItemActionRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.Dashboard.IReferenceLineRepository, ZaldeTec.Repositories.Implementation.Dashboard.ReferenceLineRepository>();
        services.AddScoped<ZaldeTec.Repositories.Implementation.Dashboard.IDashboardItemDataSettingsRepository, ZaldeTec.Repositories.Implementation.Dashboard.DashboardItemDataSettingsRepository>();
        // Application, model-relationship and section-access repositories share the scoped
        // lifetime of the rest. Any repository injected into another within a request therefore
        // sees the same instances as the services that use it.
        services.AddScoped<IApplicationDataSetRepository, ZaldeTec.Repositories.Implementation.Applications.ApplicationDataSetRepository>();
        services.AddScoped<IModelRelationshipRepository, ZaldeTec.Repositories.Implementation.Applications.ModelRelationshipRepository>();
        services.AddScoped<ISectionAccessTableRepository, ZaldeTec.Repositories.Implementation.Applications.SectionAccessTableRepository>();

        services.AddScoped<ZaldeTec.Repositories.Interfaces.DataSet.IDataSetParameterRepository, ZaldeTec.Repositories.Implementation.DataSet.DataSetParameterRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.DataSet.IDataSetTransformationRepository, ZaldeTec.Repositories.Implementation.DataSet.DataSetTransformationRepository>();
        services.AddScoped<ISectionAccessTableRelationshipRepository, ZaldeTec.Repositories.Implementation.Applications.SectionAccessTableRelationshipRepository>();
        services.AddScoped<ZaldeTec.Repositories.Interfaces.DataSet.IDataTransferJobInfoRepository, ZaldeTec.Repositories.Implementation.DataSet.DataTransferJobInfoRepository>();
    }

    /// <summary>
    /// Registers application services, mostly scoped. A recurring pattern registers a concrete
    /// class and then the same class behind an interface. These are separate descriptors, so the
    /// two registrations never share an instance.
    /// </summary>
    public static void AddServices(this IServiceCollection services)
    {
        // DbInitializer is registered as a scoped concrete type, so whoever runs it must create a
        // scope first and resolve it from that scope, not from the root provider.
        services.AddScoped<DbInitializer>();
        // UsersService is registered both as itself and as IUsersService. These are two separate
        // scoped descriptors, so within one scope a consumer of UsersService and a consumer of
        // IUsersService get two different objects, and no per-instance state passes between them.
        // The same holds for the other concrete-plus-interface pairs in this method.
        services.AddScoped<ZaldeTec.Services.UsersService>();
        services.AddScoped<IUsersService, ZaldeTec.Services.UsersService>();
        // Naming the same type as service and implementation is the same as registering the
        // concrete type alone.
        services.AddScoped<BulkUserOperationsService, BulkUserOperationsService>();
        services.AddScoped<AppExportModelCreator>();
        services.AddScoped<ApplicationDeleter>();
        services.AddScoped<ApplicationImporter>();
        services.AddScoped<IApplicationService, ApplicationService>();
        services.AddScoped<IApplicationModifiedInfoService, ApplicationModifiedInfoService>();
        services.AddScoped<ApplicationManagerService>();
        services.AddScoped<ZaldeTec.Services.DataSetsService>();
        services.AddScoped<IDataSetsService, ZaldeTec.Services.DataSetsService>();
        services.AddScoped<ISubDatasetsService, ZaldeTec.Services.SubDatasets.SubDatasetsService>();
        services.AddScoped<ZaldeTec.Services.SubDatasets.ISubDatasetLocator, ZaldeTec.Services.SubDatasets.BasicSubDatasetLocatorService>();
        services.AddScoped<IDataHandlersService, DataHandlersService>();
        services.AddScoped<IQueryDataService, ZaldeTec.Services.QueryDataService>();
        services.AddScoped<ICalendarDataSetsService, ZaldeTec.Services.CalendarDataSetsService>();
        services.AddScoped<ZaldeTec.Services.FormulasService>();
        services.AddScoped<IFormulasService, ZaldeTec.Services.FormulasService>();
        services.AddScoped<ZaldeTec.Core.Interfaces.Services.ICredentialsService, ZaldeTec.Services.CredentialsService>();
        // Two implementations share IGptService. Injecting IGptService alone yields the second
        // one, while IEnumerable<IGptService> yields both in registration order. Swapping these
        // two lines changes which one a single injection receives.
        services.AddScoped<ZaldeTec.Services.Interfaces.IGptService, ZaldeTec.Services.GPT.ChatGptService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IGptService, ZaldeTec.Services.GPT.YandexGptService>();
        services.AddScoped<ZaldeTec.Services.LicensesService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IUserAuthService, ZaldeTec.Services.UserAuthService>();
        services.AddScoped<ZaldeTec.Services.FilesService>();
        services.AddScoped<IFilesService, ZaldeTec.Services.FilesService>();
        services.AddScoped<ZaldeTec.Services.SecurityRuleService>();
        services.AddScoped<ISecurityRuleService, ZaldeTec.Services.SecurityRuleService>();
        services.AddScoped<ZaldeTec.Services.AuditService>();
        services.AddScoped<IAuditService, ZaldeTec.Services.AuditService>();
        // The orchestrator is registered next to three ILogStorageUseCase implementations.
        // IEnumerable<ILogStorageUseCase> returns them in the order listed here (state, archive,
        // overflow), so moving a line changes the order seen by any consumer that iterates them.
        services.AddScoped<ILogStorageOrchestrator, ZaldeTec.Services.AuditArchivingServices.LogStorageOrchestrator>();
        services.AddScoped<ILogStorageUseCase, GetLogStorageStateUseCase>();
        services.AddScoped<ILogStorageUseCase, ArchiveLogsUseCase>();
        services.AddScoped<ILogStorageUseCase, CheckOverflowUseCase>();
        // The Negotiate and Bearer verificators below share one interface. A single injection gets
        // the Bearer one, and an enumeration gets both with Negotiate first.
        services.AddScoped<IKerberosTicketAuthenticator, KerberosTicketAuthenticator>();
        services.AddScoped<IAuthenticationHeaderVerificator, NegotiateVerificator>();
        services.AddScoped<IAuthenticationHeaderVerificator, BearerVerificator>();
        services.AddScoped<IndexesDatabaseService>();
        services.AddScoped<ZaldeTec.Services.DirectoriesService>();
        services.AddScoped<ZaldeTec.Services.SharedResourcesService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.ISharedResourcesService, ZaldeTec.Services.SharedResourcesService>();
        services.AddScoped<ZaldeTec.Services.AutoSavedDashboardDataService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IAutoSavedDashboardDataService, ZaldeTec.Services.AutoSavedDashboardDataService>();
        services.AddScoped<ZaldeTec.Services.RestrictionsService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IRestrictionsService, ZaldeTec.Services.RestrictionsService>();

        // The generic connector interface is closed over two different DTO types. These are
        // distinct service types, so each can be injected on its own without one registration
        // overriding the other.
        services.AddScoped<IUserConnectorService<LdapUserConnector>, ZaldeTec.Services.LdapUserConnectorService>();
        services.AddScoped<IUserConnectorService<OpenIdUserConnectorDTO>, ZaldeTec.Services.OpenIdUserConnectorService>();
        services.AddScoped<ZaldeTec.Services.UserConnectorService>();
        services.AddScoped<ZaldeTec.Services.RepositoryService.DashboardService>();
        services.AddScoped<ZaldeTec.Services.RepositoryService.DashboardManagerService>();
        services.AddScoped<ZaldeTec.Services.EtlService>();
        services.AddScoped<IEtlService, ZaldeTec.Services.EtlService>();
        services.AddScoped<VariablesService>();
        services.AddScoped<UsefulLinksService>();
        services.AddScoped<DataSourceService>();
        services.AddScoped<IDataSourceService, DataSourceService>();
        services.AddScoped<NotesService>();
        services.AddScoped<ICultureService, CultureService>();
        services.AddScoped<EmailReportsService>();
        // The background-processing abstraction is bound to the Hangfire-based service. It is
        // scoped, so jobs that need it outside a request must resolve it from a scope of their
        // own.
        services.AddScoped<IBackgroundProcessing, HangfireService>();
        services.AddScoped<IPdfService, PdfService>();
        services.AddScoped<IJwtSecurityTokenService, JwtSecurityTokenService>();
        // The message service is keyed by its full closed generic type, so only consumers asking
        // for exactly this string and memory-stream request combination receive
        // MailMessageService.
        services.AddScoped<IMessageService<string, IMailMessageRequest<MemoryStream>>, MailMessageService>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<IResourceService, ResourceService>();
        services.AddScoped<IAdminAccessRelationshipsService, AdminAccessRelationshipsService>();
        services.AddScoped<AdminSecurityRulesService>();
        services.AddScoped<ILicenseRuleService, LicenseRuleService>();
        services.AddScoped<ILicensesService, LicensesService>();
        services.AddScoped<IUserLicenseValidator, UserLicenseValidator>();
        // UserTokenService is registered both behind IUserTokenService and as itself, giving two
        // separate scoped instances per scope.
        services.AddScoped<IUserTokenService, UserTokenService>();
        services.AddScoped<UserTokenService>();
        services.AddScoped<IUsersActiveTabsService, UserActiveTabsService>();
        services.AddScoped<IUserFilterService, ZaldeTec.Services.RepositoryService.Filters.UserFilterService>();
        services.AddScoped<IApplicationFilterService, ZaldeTec.Services.RepositoryService.Filters.ApplicationFilterService>();
        services.AddScoped<ZaldeTec.Services.RepositoryService.Filters.DashboardItemFilterService>();
        services.AddScoped<VisualizationService>();
        services.AddScoped<IUserGroupRelationshipsService, UserGroupRelationshipsService>();
        services.AddScoped<IDataConfigService, DataConfigService>();
        services.AddScoped<ILdapCronSettingsService, LdapCronSettingsService>();
        services.AddScoped<IUserFailedAccessHandler, UserFailedAccessHandler>();
        services.AddScoped<IApplicationViewSettingsService, ApplicationViewSettingsService>();
        services.AddScoped<IAccessAuditor, AccessAuditor>();
        services.AddScoped<IGeoServersService, GeoServersService>();
        services.AddScoped<GeoServerSettingsService>();
        services.AddScoped<IUserThemesService, ZaldeTec.Services.ThemeServices.UserThemesService>();
        services.AddScoped<ZaldeTec.Services.ThemeServices.ThemesService>();

        // The selection strategy is registered beside three IWebService implementations: WMS, REST
        // and custom. A plain IWebService injection would receive only CustomWebService, the last
        // registered.
        services.AddScoped<IWebServiceSelectionStrategy, WebServiceSelectionStrategy>();
        services.AddScoped<IWebService, WmsWebService>();
        services.AddScoped<IWebService, RestWebService>();
        services.AddScoped<IWebService, CustomWebService>();
        services.AddScoped<IGeoServerHttpConnector, GeoServerHttpConnector>();
        services.AddScoped<IHttpResponseMessageStatusInspector, HttpResponseMessageStatusInspector>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IAdminPageThemesService, ZaldeTec.Services.ThemeServices.AdminPageThemesService>();
        // Basic and Kerberos header preparers share IGeoServerAuthHeaderPreparer, next to a
        // selector strategy. A single injection of the interface yields the Kerberos preparer.
        services.AddScoped<IGeoServerAuthHeaderPreparer, GeoServerBasicAuthHeaderPreparer>();
        services.AddScoped<IGeoServerAuthHeaderPreparer, GeoServerKerberosAuthHeaderPreparer>();
        services.AddScoped<IAuthHeaderPreparerSelectorStrategy, AuthHeaderPreparerSelectorStrategy>();
        // Negotiate and Bearer response changers share one interface, with their own selection
        // strategy after them. Enumeration order is Negotiate, then Bearer.
        services.AddScoped<IResponseAuthChanger, NegotiateResponseAuthChanger>();
        services.AddScoped<IResponseAuthChanger, BearerResponseAuthChanger>();
        services.AddScoped<IResponseAuthChangerSelectionStrategy, ResponseAuthChangerSelectionStrategy>();
        services.AddScoped<IExternalTokensMemoryService, ExternalTokensMemoryService>();

        // These three are singletons, created once and resolved from the root provider. Any scoped
        // service they depended on would be captured from the root for the lifetime of the
        // application, so their dependencies must be singleton or transient.
        services.AddSingleton<ActiveDirectoryProvider>();
        services.AddSingleton<TokenLifetimeService>();
        services.AddSingleton<IPersistentDataService, PersistentDataService>();
        // The LDAP provider and user catalog are scoped, unlike ActiveDirectoryProvider above, so
        // each request scope gets fresh instances of them.
        services.AddScoped<ZALDETEC.ExternalUserImport.ILdapProvider, ZALDETEC.ExternalUserImport.LdapProvider>();
        services.AddScoped<ZaldeTec.UserAuth.IOpenIdProvider, ZaldeTec.UserAuth.OpenIdProvider>();
        services.AddScoped<ZALDETEC.ExternalUserImport.ILdapUserCatalog, ZALDETEC.ExternalUserImport.LdapUserCatalog>();
        services.AddScoped<IModifyExpressionService, ModifyExpressionService>();
        services.AddScoped<IGetExpressionService, GetExpressionService>();
        services.AddScoped<IDimensionFilterService, ZaldeTec.Services.RepositoryService.Filters.DimensionFilterService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IVariablesService, ZaldeTec.Services.VariablesService>();
        services.AddScoped<IFilterBookmarkServices, ZaldeTec.Services.RepositoryService.Filters.FilterBookmarkServices>();
        services.AddScoped<IFilterService, ZaldeTec.Services.RepositoryService.Filters.FilterService>();
        services.AddScoped<IDashboardItemFieldService, ZaldeTec.Services.RepositoryService.DashboardItemFieldService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.RepositoryService.IDashboardItemTopService, ZaldeTec.Services.RepositoryService.DashboardItemTopService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.RepositoryService.IDashboardItemSortService, ZaldeTec.Services.RepositoryService.DashboardItemSortService>();
        services.AddScoped<IDashboardItemDrillStateService, ZaldeTec.Services.RepositoryService.DashboardItemDrillStateService>();
        services.AddScoped<ICustomValueConfigService, ZaldeTec.Services.RepositoryService.CustomValueConfigService>();
        services.AddScoped<ICustomValueConfigUpdater, ZaldeTec.Services.RepositoryService.Helper.CustomValueConfigUpdater>();
        services.AddScoped<IConditionalDisplayService, ZaldeTec.Services.RepositoryService.ConditionalDisplayService>();
        services.AddScoped<ZaldeTec.Services.RepositoryService.DashboardItemRepositoryService>();
        services.AddScoped<ZaldeTec.Services.RepositoryService.DashboardItemActionRepositoryService>();
        services.AddScoped<IConditionalService, ZaldeTec.Services.ConditionalService>();
        services.AddScoped<ZaldeTec.Services.RepositoryService.DashboardItemDataSettingsService>();
        // ResourceService and its proxy are transient, so every injection constructs a new object.
        // IResourceService was already registered as scoped earlier in this method. Because this
        // transient registration comes later, a single IResourceService injection now receives a
        // new ZaldeTec.Services.ResourceService each time, while an enumeration yields both
        // descriptors.
        services.AddTransient<ZaldeTec.Services.ResourceService>();
        services.AddTransient<ZaldeTec.Services.ResourceServices.ResourceServiceProxy>();
        services.AddTransient<IResourceService, ZaldeTec.Services.ResourceService>();
        // Excel and CSV package creators are separate interfaces, so both resolve independently.
        services.AddScoped<IExcelPackageCreator, ClosedXmlExcelPackageCreator>();
        services.AddScoped<ICsvPackageCreator, CsvPackageCreator>();
        // ExportService backs two interfaces through two scoped descriptors. Consumers of the
        // export-data interface and of IExportPdfService in the same scope therefore hold
        // different ExportService objects.
        services.AddScoped<IExportDataService<ExportDataConfigViewModelOld>, ZaldeTec.Services.ExportService>();
        services.AddScoped<IExportPdfService, ZaldeTec.Services.ExportService>();
        // The Puppeteer-based PDF generator is a singleton, shared by all requests and threads for
        // the life of the application.
        services.AddSingleton<ZaldeTec.Core.Interfaces.Generators.IPdfGenerator, ZaldeTec.ExportPDF.Generators.PuppeteerPdfGenerator>();
        services.AddScoped<IUserGroupService<UserGroupDto>, UserGroupService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IImportGroupAndUsersService, ImportLdapGroupAndUsersService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IImportUserService, ImportUserService>();
        services.AddScoped<ZaldeTec.Mediators.Interfaces.IUserMediator, UserMediator>();
        services.AddScoped<ZaldeTec.Mediators.Interfaces.IResourceMediator, ResourceMediator>();
        services.AddScoped<ZaldeTec.Mediators.Interfaces.IApplicationDataSetMediator, ApplicationDataSetMediator>();
        services.AddScoped<ZaldeTec.Mediators.Interfaces.ISettingsMediator, SettingsMediator>();
        services.AddScoped<ZaldeTec.Mediators.Interfaces.IUserGroupRelationshipMediator, UserGroupRelationshipMediator>();
        services.AddScoped<IPublisherFactory, PublishersBaseFactory>();

        //meta
        services.AddScoped<IShadowTablesCleanable, ShadowTablesCleaner>();
        // The schema-name actualizer is registered as a concrete scoped type beside the
        // shadow-table cleaner, so a consumer must inject the class itself.
        services.AddScoped<ShadowTablesSchemaNameActualizer>();

        // WarningsCollectingService is again registered both as itself and behind its interface.
        // Warnings added through one instance are not visible through the other, even within the
        // same scope.
        services.AddScoped<WarningsCollectingService>();
        services.AddScoped<IWarningsCollectingService, WarningsCollectingService>();
        services.AddScoped<IEmailInfoService, ZaldeTec.Services.EmailInfoService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.ILogStoragesService, ZaldeTec.Services.LogStoragesService>();
        // Two measurers implement ILogStorageMeasurer: CEF-file and tables. An enumeration returns
        // them in that order, and a single injection yields the tables measurer.
        services.AddScoped<ZaldeTec.Core.Interfaces.LogStorage.ILogStorageMeasurer, LogStorageCefFileMeasurer>();
        services.AddScoped<ZaldeTec.Core.Interfaces.LogStorage.ILogStorageMeasurer, LogStorageTablesMeasurer>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IHistoryLogStorageSizesService, ZaldeTec.Services.HistoryLogStorageSizesService>();
        services.AddScoped<ZaldeTec.NLog.ZaldeTecLogFilesArchiver>();

        // IRequestId is scoped, so each request scope holds one value. The TraceEventsLogger
        // factory below reads it, which ties each logger instance to the scope that created it.
        services.AddScoped<IRequestId, RequestId>();
        services.AddScoped<ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers.IBackgrounJobStorageKeeper, ZaldeTec.Services.BackgroundProcesses.Keepers.BackgrounJobStorageKeeper>();

        // The strategy is keyed on ProcessType and sits beside the two PDF-to-archive exporters
        // registered next. A plain injection of the exporter interface would give the background
        // variant, since it is registered last.
        services.AddScoped<ISelectionStrategy<ZaldeTec.Export.Exporters.Interfaces.IPdfToArchiveFileExporter, ZaldeTec.Core.Enums.ProcessType>, ZaldeTec.SelectionStrategies.PdfToArchiveFileExporterSelectionStrategy>();
        services.AddScoped<ZaldeTec.Export.Exporters.Interfaces.IPdfToArchiveFileExporter, ZaldeTec.Export.Exporters.PdfToArchiveFileExporters.PdfToArchiveFileExporter>();
        services.AddScoped<ZaldeTec.Export.Exporters.Interfaces.IPdfToArchiveFileExporter, ZaldeTec.Export.Exporters.PdfToArchiveFileExporters.BackgroundPdfToArchiveFileExporter>();

        services.AddScoped<ZaldeTec.Services.Interfaces.Files.IFilesArchiver, FilesArchiver>();

        // Same arrangement as the PDF exporters: two implementations, plus a ProcessType-keyed
        // selection strategy registered after them.
        services.AddScoped<IApplicationsDataToArchiveFileExporter, ApplicationsDataToArchiveFileExporter>();
        services.AddScoped<IApplicationsDataToArchiveFileExporter, BackgroundApplicationsDataToArchiveFileExporter>();
        services.AddScoped<ISelectionStrategy<IApplicationsDataToArchiveFileExporter, ZaldeTec.Core.Enums.ProcessType>, ApplicationsDataToArchiveFileExporterSelectionStrategy>();

        services.AddScoped<IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto>, DataSourceExternalServicesAuthenticationTypeExtractor>();

        services.AddScoped<IBackgroundProcessArtefactsService, BackgroundProcessArtefactsService>();
        services.AddScoped<IBackgroundProcessesService, BackgroundProcessesService>();
        services.AddScoped<ZaldeTec.Core.Interfaces.Common.IApplicationDataContainer, ApplicationDataContainer>();
        // The logger is built by hand so the current scope's request id can be passed in
        // TraceEventsLoggerOptions. GetService for the ILogger returns null if no logging is
        // registered. GetRequiredService for IRequestId throws InvalidOperationException if that
        // service is absent. The lambda runs once per scope, so everything in one request shares
        // this logger and its request id.
        services.AddScoped<IHttpRequestLogger<TraceEventsLog>, TraceEventsLogger>(sp =>
        {
            var logger = sp.GetService<ILogger<TraceEventsLogger>>();
            var requestId = sp.GetRequiredService<IRequestId>().Value;
            var options = new TraceEventsLogger.TraceEventsLoggerOptions { RequestId = requestId };

            return new TraceEventsLogger(logger, options);
        });

        // This forwards ITraceEventsLogger to the IHttpRequestLogger registration, so within one
        // scope both interfaces return the same TraceEventsLogger object, unlike the
        // concrete-plus-interface pairs above. GetService makes this return null rather than throw
        // if the forwarded service cannot be resolved.
        services.AddScoped<ITraceEventsLogger<TraceEventsLog>>(e => e.GetService<IHttpRequestLogger<TraceEventsLog>>());
        // The ClickHouse Kerberos ticket provider, connection and command factories, and version
        // checker are all scoped. A connection factory resolved in one request is never reused by
        // another.
        services.AddScoped<ZaldeTec.Clickhouse.Interfaces.IKerberosTicketProvider, ZaldeTec.Services.KerberosTicketProviderService>();
        services.AddScoped<ZaldeTec.Clickhouse.Factories.IClickhouseConnectionFactory, ZaldeTec.Clickhouse.Factories.ClickhouseConnectionFactory>();
        services.AddScoped<ZaldeTec.Clickhouse.Interfaces.IClickHouseCommandFactory, ZaldeTec.Clickhouse.Factories.ClickHouseCommandFactory>();
        services.AddScoped<ZaldeTec.Clickhouse.Interfaces.IClickhouseVersionChecker, ZaldeTec.Clickhouse.ClickhouseVersionChecker>();
        services.AddScoped<ZaldeTec.Infrastructure.Helpers.IDbConnectionsFactory, ZaldeTec.Infrastructure.Helpers.DBConnectionsFactory>();
        services.AddScoped<ZaldeTec.Services.Access.Interfaces.IAccessCheckerFacade, ZaldeTec.Services.Access.AccessCheckerFacade>();
        services.AddScoped<IAccessCheckerFactory, AccessCheckerFactory>();
        // TicketUserAccessor is registered three times, once per interface, with no forwarding.
        // Within one scope the provider, validator and access-checker are three separate objects,
        // so state set through one is not seen through the others.
        services.AddScoped<ITicketUserProvider, TicketUserAccessor>();
        services.AddScoped<ITicketUserValidator, TicketUserAccessor>();
        services.AddScoped<ITicketUserAccessChecker, TicketUserAccessor>();
        services.AddScoped<IEtlLoadingService, EtlLoadingService>();
        services.AddScoped<IEtlReloadingLoggerFactory, EtlReloadingLoggerFactory>();
        services.AddScoped<IDataTransferJobsInfosService, DataTransferJobsInfosService>();
        services.AddScoped<IEtlTransformationsService, EtlTransformationsService>();
        // The meta-information service is keyed by the closed generic type over a list of
        // low-cardinality DTOs. A consumer must ask for exactly that generic argument to receive
        // it.
        services.AddScoped<ZaldeTec.Services.MetaInformation.IMetaInformationService<List<ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs.LowCardinalityMetaInformationDTO>>, ZaldeTec.Services.MetaInformation.Implementation.LowCardinalityMetaInformationService>();
        services.AddScoped<ZaldeTec.Transformations.ITransformationFactory, TransformationFactory>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IUrlFilterService, ZaldeTec.Services.UrlFiltersService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IZaldeTecContextSequenceService, ZaldeTec.Services.ZaldeTecContextSequenceService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IConditionalFormatService, ZaldeTec.Services.ConditionalFormatService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IReferenceLineService, ZaldeTec.Services.ReferenceLineService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IDwhService, ZaldeTec.Services.DwhService>();
        services.AddScoped<ZaldeTec.Services.Interfaces.IUserSessionManager, ZaldeTec.Services.UserSessionManager>();
        services.AddScoped<ZaldeTec.Services.Interfaces.ISectionAccessTablesService, ZaldeTec.Services.SectionAccessTablesService>();
        services.AddScoped<ZaldeTec.Infrastructure.Helpers.DirectModeValidation.IDirectModeValidator, ZaldeTec.Infrastructure.Helpers.DirectModeValidation.DirectModeValidator>();

        /*metainformation*/
        services.AddScoped<DwhDataSetMetaInformationService>();
        // Both data-set meta-information services are registered as concrete types beside
        // IDataSetMetaInformationServiceFactory. DwhDataSetMetaInformationService is also
        // registered behind IStorableMetaInformationService, which creates an instance separate
        // from its concrete registration.
        services.AddScoped<DirectDataSetMetaInformationService>();
        services.AddScoped<IDataSetMetaInformationServiceFactory, DataSetMetaInformationServiceFactory>();
        services.AddScoped<ZaldeTec.Services.MetaInformation.IStorableMetaInformationService<ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs.DataSetMetaInformationDTO>, ZaldeTec.Services.MetaInformation.Implementation.DwhDataSetMetaInformationService>();
        services.AddScoped<ZaldeTec.SessionHandlers.Interfaces.ISessionHandlerFactory, ZaldeTec.SessionHandlers.SessionHandlerFactory>();

        // The three meta-information handlers are concrete scoped types, registered beside their
        // factory interface.
        services.AddScoped<DwhMetaInformationHandler>();
        services.AddScoped<DwhTempTableMetaInformationHandler>();
        services.AddScoped<DataBaseMetaInformationHandler>();
        services.AddScoped<IDataBaseMetaInformationHandlerFactory, DataBaseMetaInformationHandlerFactory>();

        //mappers
        services.AddScoped<IApplicationMapper, ApplicationMapper>();
        // Mappers are scoped like the services that use them. They could become singletons only if
        // they held no scoped dependencies.
        services.AddScoped<IRestrictionMapper, RestrictionMapper>();
        services.AddScoped<ICommonMapper, CommonMapper>();
        services.AddScoped<IRelatedEntitiesService, RelatedEntitiesService>();
        services.AddScoped<IUserFilterHistoryService, ZaldeTec.Services.UserFilterHistoryService>();

        // The transaction manager is closed over ZaldeTecDatabaseContext. Consumers must request
        // ITransactionManager with that exact context type argument.
        services.AddScoped<ZaldeTec.Services.Interfaces.ITransactionManager<ZaldeTecDatabaseContext>,
            ZaldeTec.Services.TransactionManager<ZaldeTecDatabaseContext>>();

        services.AddScoped<ModelService>();
        // The proxy is built by hand from five required services, one of which is
        // ModelRelationshipsOmitServiceProxy, so this proxy wraps the omit proxy. Each dependency
        // uses GetRequiredService, so a missing registration appears as InvalidOperationException
        // the first time this proxy is resolved, not at startup. The ICurrentUserProvider it needs
        // comes from the forwarding registration near the end of this method.
        services.AddScoped<ModelRelationshipsAccessCheckingServiceProxy>(sp =>
        {
            return new ModelRelationshipsAccessCheckingServiceProxy(
                sp.GetRequiredService<ModelRelationshipsOmitServiceProxy>(),
                sp.GetRequiredService<IResourceService>(),
                sp.GetRequiredService<ZaldeTec.Services.Interfaces.Users.ICurrentUserProvider>(),
                sp.GetRequiredService<ZaldeTecDatabaseContext>(),
                sp.GetRequiredService<ILogger<ModelRelationshipsAccessCheckingServiceProxy>>());
        });
        // The admin and omit proxies are plain concrete registrations. The omit proxy is the inner
        // service that the access-checking factory above asks for.
        services.AddScoped<ModelRelationshipsAdminServiceProxy>();
        services.AddScoped<ModelRelationshipsOmitServiceProxy>();
        // IModelRelationshipsService resolves to the selection proxy. A strategy keyed on
        // RelationshipTypeUsedInModel is registered next, together with the raw and shadow
        // services as concrete types.
        services.AddScoped<ZaldeTec.Services.Interfaces.AppModels.IModelRelationshipsService, ZaldeTec.Services.AppModels.Proxy.ModelRelationshipsSelectionServiceProxy>();
        services.AddScoped<ISelectionStrategy<ZaldeTec.Services.Interfaces.AppModels.IModelRelationshipsService,
                ZaldeTec.Core.Enums.RelationshipTypeUsedInModel>,
            ZaldeTec.SelectionStrategies.ModelRelationshipsServiceSelectionStrategy>();
        services.AddScoped<ModelRelationshipsRawService>();
        services.AddScoped<ModelRelationshipsShadowService>();

        services.AddScoped<ZaldeTec.Services.Interfaces.AppModels.IDeterminableRelationshipTypeInModel,
            ZaldeTec.Services.AppModels.ModelRelationshipTypeService>();

        services.AddScoped<ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers.IDataSetReplacerFactory,
            ZaldeTec.Services.AppModels.DataSetReplacers.DataSetReplacerFactory>();

        services.AddScoped<DuplicatedDataSetReplacerFactory>();
        services.AddScoped<ZaldeTec.Services.Interfaces.Etl.IMetaInfoService,
            ZaldeTec.Services.Etl.MetaInfoService>();

        // ICurrentUserProvider is forwarded from IUsersService. Within one scope it is the same
        // object as the IUsersService instance, but not the object from the concrete UsersService
        // registration. The as cast makes the factory return null if the resolved IUsersService
        // does not implement ICurrentUserProvider.
        services.AddScoped(sp => sp.GetRequiredService<ZaldeTec.Services.Interfaces.IUsersService>() as ZaldeTec.Services.Interfaces.Users.ICurrentUserProvider);
        // The switcher proxy is registered only as its concrete type, so consumers must inject
        // CurrentUserSwitcherProviderProxy itself.
        services.AddScoped<Services.Users.CurrentUserSwitcherProviderProxy>();

        services.AddScoped<IDwhSchemasProvider, DwhSchemasProvider>();

        services.AddScoped<ZaldeTec.Services.Etl.IDataSetLoadCheckable, ZaldeTec.Services.Etl.DataSetLoadChecker>();
    }

    /// <summary>
    /// includeInternalApi controls both whether the internal "v0" document exists and whether any
    /// endpoint outside api/external/v0/ is documented. The "external" document is always
    /// registered.
    /// </summary>
    public static void AddSwagger(this IServiceCollection services, bool includeInternalApi)
    {
        services.AddSwaggerGen(options =>
        {
            // Turns on reading of Swashbuckle annotation attributes placed on actions, parameters
            // and models.
            options.EnableAnnotations();

            // Schema IDs join the type's namespace with CSharpName, so two types with the same
            // short name in different namespaces get different IDs. The final Replace turns any
            // plus sign left from nested-type names into a dot.
            options.CustomSchemaIds(type => (type.Namespace + "." + CSharpName(type)).Replace("+", "."));

            // Schema filters run once for each generated schema. The document filter runs once per
            // document after its operations are collected.
            options.SchemaFilter<Swagger.Filters.EnumTypesSchemaFilter>();
            options.SchemaFilter<Swagger.Filters.OptionSchemaFilter>();
            options.DocumentFilter<Swagger.Filters.EnumTypesDescriptionDocumentFilter>();

            // When this is false, no v0 document is registered, and the inclusion predicate below
            // also rejects every non-external document. Only the external document is then
            // generated.
            if (includeInternalApi)
            {
                // The description embeds the application version read when this options delegate
                // runs, followed by a fixed text about parameter validation, paging, token usage
                // and access checks for the internal API.
                options.SwaggerDoc("v0", new OpenApiInfo
                {
                    Version = "v0",
                    Title = "ZALDETEC API",
                    Description = $"Версия ZALDETEC: {AppHelper.GetAppVersion()}" +
                    @"

Все параметры, передаваемые методам API, проверяются на наличие и правильность значений.

Все данные, поступающие от клиентов API, валидируются, фильтруются и очищаются на стороне системы.

Данные, поступившие от клиента API, не конкатенируются и не используются в неизменном виде в SQL/NoSQL/LDAP запросах, командах на операционной системе, XML парсерах, ORM (Object Relational Mapping) или ODM (Object Document Mapper).

Ответы API содержат только те данные, которые запрошены и отображаются клиентским приложением.

Если методы могут отдавать большое количество записей, такие методы предполагают постраничную выдачу данных. Для этого в запросе можно контролировать количество записей, выдаваемых в запросе, через указание номера страницы и количества записей на страницу.

Система отвечает только на методы, описанные в настоящей документации. Никакие другие методы работать не будут.

Доступ ко всем методам ZALDETEC API осуществляется по токену, который можно получить методом /token (см. POST /api/v0/Token).

Полученный токен следует указывать в заголовках HTTP запросах в параметре Authorization.

        Authorization: Bearer TOKEN

Система не принимает JWT-токены, сгенерированные другими системами.

Рекомендуется взаимодействие с сервером по каналу HTTPS, в котором данные шифруются на базе SSL.

На все действия осуществляется проверка доступа пользователя, от имени которого поступает вызов API метода. В случае отсутствия необходимого доступа в ответ на вызов приходит ответ с ошибкой HTTP 403.

Методы API, отвечающие за административные действия, доступы только пользователям с ролями администратора.",
                    TermsOfService = new Uri("https://vendor.example/include/licenses_detail.php"),
                    Contact = new OpenApiContact
                    {
                        Name = "Vendor Support",
                        Email = "help@vendor.example",
                        Url = new Uri("https://vendor.example/support")
                    }
                });
            };

            // The name "external" must match the docName tested in the inclusion predicate below.
            // A different name would leave this document empty.
            options.SwaggerDoc("external", new OpenApiInfo { Title = "ZALDETEC External API", Version = "v0" });

            // Defines an HTTP bearer scheme. With Type Http and Scheme "Bearer", clients send the
            // entered token as "Authorization: Bearer <token>". For this scheme type the In and
            // Name values are descriptive only.
            options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme()
            {
                In = ParameterLocation.Header,
                Description = "Please enter a valid token",
                Name = "Authorization",
                Type = SecuritySchemeType.Http,
                BearerFormat = "JWT",
                Scheme = "Bearer"
            });

            // Adds one global requirement, so every operation in every document is marked as
            // needing the scheme. The requirement refers to the scheme by the Id "Bearer", which
            // must equal the name passed to AddSecurityDefinition. The empty array is the scope
            // list, which HTTP bearer schemes do not use.
            options.AddSecurityRequirement(new OpenApiSecurityRequirement
            {
                {
                    new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference
                        {
                            Type=ReferenceType.SecurityScheme,
                            Id="Bearer"
                        }
                    },
                    Array.Empty<string>()
                }
            });

            // GetExecutingAssembly returns the assembly that contains this method, not the entry
            // application. The comments loaded are therefore from that assembly's XML file; for an
            // assembly named Infra, that is Infra.xml, which must be present in
            // AppContext.BaseDirectory.
            var xmlFilename = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";

            options.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, xmlFilename));

            // Operation filters run once for each documented operation, after its parameters and
            // responses are generated.
            options.OperationFilter<ZaldeTec.Swagger.Attributes.Accesses.AccessesDescriptionOperationFilter>();
            options.OperationFilter<ZaldeTec.Swagger.Attributes.ApiType.ApiTypeDescriptionOperationFilter>();

            // Tags decide how operations are grouped. An explicit ApiExplorer group name wins.
            // Next comes any TagsAttribute in the controller action's endpoint metadata, and then
            // the controller name; for UsersController that gives "Users", since ControllerName
            // drops the suffix. An endpoint that has no group name and is not a controller action
            // throws, which fails document generation.
            options.TagActionsBy(api =>
            {
                if (api.GroupName != null)
                {
                    return new[] { api.GroupName };
                }

                if (api.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor)
                {
                    // FirstOrDefault takes only the first TagsAttribute, so tags on any later
                    // attribute are ignored. The null-conditional and ?? fall back to the
                    // controller name when no attribute is present.
                    return controllerActionDescriptor.EndpointMetadata.OfType<Microsoft.AspNetCore.Http.TagsAttribute>().FirstOrDefault()?.Tags.ToArray() ?? new[] { controllerActionDescriptor.ControllerName };
                }

                throw new InvalidOperationException("Unable to determine tag for endpoint.");
            });

            // Example: an action at "Api/External/v0/Orders" is lowercased to
            // "api/external/v0/orders", so it goes only into the external document. "api/v0/Token"
            // goes into v0, and only when includeInternalApi is true. A null RelativePath becomes
            // empty and never matches the external prefix.
            options.DocInclusionPredicate((docName, apiDesc) =>
            {
                // API descriptions that are not backed by a MethodInfo are left out of every
                // document.
                if (!apiDesc.TryGetMethodInfo(out MethodInfo methodInfo))
                    return false;

                var relativePath = apiDesc.RelativePath?.ToLowerInvariant() ?? "";

                if (docName == "external")
                {
                    return relativePath.StartsWith("api/external/v0/");
                }
                else
                {
                    // The internal document receives everything except the external prefix, so no
                    // endpoint appears in both documents.
                    return includeInternalApi ? !relativePath.StartsWith("api/external/v0/") : false;
                }
            });
        });
    }

    /// <summary>
    /// Builds a C#-style full name. For example, List&lt;int&gt; yields
    /// "System.Collections.Generic.List&lt;System.Int32&gt;", int[] yields "System.Int32[]", and
    /// int? yields "System.Int32?".
    /// </summary>
    private static string CSharpName(this Type type)
    {
        // Arrays recurse on the element type and append brackets, so int[][] becomes
        // "System.Int32[][]".
        if (type.IsArray)
        {
            return CSharpName(type.GetElementType()) + "[]";
        }

        // Nullable<T> is written with the ? suffix after the argument's name instead of as a
        // generic. Without this check it would be rendered as "System.Nullable<...>".
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            return CSharpName(type.GetGenericArguments().First()) + "?";
        }

        var stringBuilder = new System.Text.StringBuilder();
        // Nested types appear in FullName with a plus sign (Outer+Inner), which becomes a dot
        // here. FullName is null for a generic parameter such as T, and since T is not a generic
        // type, the null is returned as is.
        var name = type.FullName?.Replace('+', '.');

        if (!type.IsGenericType)
        {
            return name;
        }

        // The generic FullName carries a backtick arity and bracketed argument list, such as
        // "System.Collections.Generic.Dictionary`2[[...]]". Cutting at the backtick leaves
        // "System.Collections.Generic.Dictionary".
        stringBuilder.Append(name.Substring(0, name.IndexOf('`')));
        stringBuilder.Append("<");
        // Each type argument is rendered recursively and joined with ", ". Dictionary<string, int>
        // ends as "System.Collections.Generic.Dictionary<System.String, System.Int32>".
        stringBuilder.Append(string.Join(", ", type.GetGenericArguments().Select(t => CSharpName(t))));
        stringBuilder.Append(">");

        return stringBuilder.ToString();
    }
}
