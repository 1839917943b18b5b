/*
 * Bundles every service, factory, database context and settings group that a data handler needs
 * into one immutable record, so they can be passed as a single argument. Callers fill every
 * required member through an object initializer. Two members, DatabaseQueryHandlerFactory and
 * DwhSchemasProvider, have setters and can be swapped after construction. Because it is a record,
 * a with-expression can copy an instance and replace individual members. Empty builds a
 * placeholder in which nothing is actually set.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.Transformations;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// Record equality compares each member with its default equality comparer, so two configs holding
/// the same service instances and the same RequestId are equal.
/// </summary>
public sealed record DataHandlerConfig
{
    public required ZaldeTecDatabaseContext Database { get; init; }

    /// <summary>
    /// Always use to create new <see cref="IDataConnectionHandler"/> instances.
    /// </summary>
    public required IDataConnectionHandlerFactory DataConnectionHandlerFactory { get; init; }

    /// <summary>
    /// Always use to create new <see cref="IDatabaseQueryHandler"/> instances.
    /// </summary>
    public required IDatabaseQueryHandlerFactory DatabaseQueryHandlerFactory { get; set; }

    public required IQueryDataService QueryDataService { get; init; }

    public required IDashboardQueryService DashboardQueryService { get; init; }

    public required IDataHandlersService DataHandlersService { get; init; }

    public required IFormulaFieldsService FormulaFieldsService { get; init; }

    public required IFormulaExpressionsService FormulaExpressionsService { get; init; }

    public required ICredentialsService CredentialsService { get; init; }

    public required FilesService FilesService { get; init; }

    public required IStringLocalizer<SharedResource> Localizer { get; init; }

    /// <summary>
    /// The generic argument fixes the log category to DataSetsService, so entries written through
    /// this logger carry that category whichever handler writes them.
    /// </summary>
    public required ILogger<DataSetsService> Logger { get; init; }

    /// <summary>
    /// Use this for loggers that need a category other than the one fixed on Logger.
    /// </summary>
    public required ILoggerFactory LoggerFactory { get; init; }

    /// <summary>
    /// This is the live cache service; Settings.MemoryCache holds only the cache's configuration
    /// values.
    /// </summary>
    public required ICacheService MemoryCache { get; init; }

    public required ICultureService CultureService { get; init; }

    public required ISettingsService SettingsService { get; init; }

    public required IUsersService UsersService { get; init; }

    public required IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto>
        DataSourceAuthenticationTypeExtractor { get; init; }

    public required IDataConfigService DataConfigService { get; init; }

    /// <summary>
    /// Groups the configuration sections handlers read, kept apart from the service members above.
    /// </summary>
    public required DataHandlerSettings Settings { get; init; }

    /// <summary>
    /// Useful to trace a request end to end
    /// </summary>
    public required string RequestId { get; init; }

    public required ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; init; }

    public required IClickhouseConnectionFactory ClickhouseConnectionFactory { get; init; }

    public required IDbConnectionsFactory DBConnectionsFactory { get; init; }

    public required ISubDatasetsService SubDatasetsService { get; init; }

    public required IApplicationDataContainer ApplicationDataContainer { get; init; }

    public required ITransformationFactory TransformationFactory { get; init; }

    public required IDataSetLoadCheckable DataSetLoadChecker { get; init; }

    public required IDwhService DwhService { get; init; }

    /// <summary>
    /// Has a setter, unlike most members, so code holding the config can replace the schemas
    /// provider after construction.
    /// </summary>
    public required IDwhSchemasProvider DwhSchemasProvider { get; set; }

    public required IMetaInformationService<List<LowCardinalityMetaInformationDTO>>
        LowCardinalityMetaInformationService { get; init; }

    /// <summary>
    /// Satisfies the required-member rule with null-forgiving values: every member is null,
    /// including RequestId. It builds a real nested DataHandlerSettings, but all five of its
    /// members are null too. Only Settings itself is non-null, so using any service or reading any
    /// settings section from this instance throws a NullReferenceException.
    /// </summary>
    public static DataHandlerConfig Empty()
    {
        // A new instance is built on each call, so callers can use a with-expression on the result
        // without affecting other callers.
        return new DataHandlerConfig
        {
            Database = null!,
            DataConnectionHandlerFactory = null!,
            DatabaseQueryHandlerFactory = null!,
            QueryDataService = null!,
            DataHandlersService = null!,
            DashboardQueryService = null!,
            FormulaFieldsService = null!,
            FormulaExpressionsService = null!,
            CredentialsService = null!,
            FilesService = null!,
            Localizer = null!,
            Logger = null!,
            LoggerFactory = null!,
            MemoryCache = null!,
            CultureService = null!,
            SettingsService = null!,
            UsersService = null!,
            DataSourceAuthenticationTypeExtractor = null!,
            DataConfigService = null!,
            RequestId = null!,
            Settings = new DataHandlerSettings
            {
                MemoryCache = null!,
                DatabaseSettings = null!,
                QueryConstructionSettings = null!,
                DataSourceSettings = null!,
                FeatureFlags = null!
            },
            TraceEventsLogger = null!,
            ClickhouseConnectionFactory = null!,
            DBConnectionsFactory = null!,
            LowCardinalityMetaInformationService = null!,
            SubDatasetsService = null!,
            ApplicationDataContainer = null!,
            DwhService = null!,
            TransformationFactory = null!,
            DataSetLoadChecker = null!,
            DwhSchemasProvider =  null!
        };
    }

    /// <summary>
    /// Nested so the settings type is named through DataHandlerConfig; all five sections are
    /// required and init-only, so they are fixed once the record is built.
    /// </summary>
    public sealed record DataHandlerSettings
    {
        public required MemoryCacheSettings MemoryCache { get; init; }

        public required DatabaseSettings DatabaseSettings { get; init; }

        public required QueryConstructionSettings QueryConstructionSettings { get; init; }

        public required DataSourceSettings DataSourceSettings { get; init; }

        public required FeatureFlagsSettings FeatureFlags { get; init; }
    }
}
