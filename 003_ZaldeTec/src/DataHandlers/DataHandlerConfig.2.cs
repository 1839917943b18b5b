using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.Transformations;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// Being a record, two instances compare equal only when every member is equal, which for the
/// services means the same references. Every member is required, so an object initializer must name
/// each one; Empty() meets this by assigning null to all of them.
/// </summary>
public sealed record DataHandlerConfig  
{
    /// <summary>
    /// Gets the context of the ZALDETEC database.
    /// </summary>
    public required ZaldeTecDatabaseContext Database { get; init; }

    /// <summary>
    /// Gets the service for querying data.
    /// </summary>
    public required IQueryDataService QueryDataService { get; init; }

    /// <summary>
    /// Gets the service for data handlers.
    /// </summary>
    public required IDataHandlersService DataHandlersService { get; init; }

    /// <summary>
    /// Gets the service for formulas.
    /// </summary>
    public required FormulasService FormulasService { get; init; }

    /// <summary>
    /// Gets the credentials service.
    /// </summary>
    public required ICredentialsService CredentialsService { get; init; }

    /// <summary>
    /// Gets the files service.
    /// </summary>
    public required FilesService FilesService { get; init; }

    /// <summary>
    /// Gets the localizer for shared resources.
    /// </summary>
    public required IStringLocalizer<SharedResource> Localizer { get; init; }

    /// <summary>
    /// Gets the logger for data sets service.
    /// </summary>
    public required ILogger<DataSetsService> Logger { get; init; }

    /// <summary>
    /// Gets the logger factory.
    /// </summary>
    public required ILoggerFactory LoggerFactory { get; init; }

    /// <summary>
    /// Gets the fusion cache.
    /// </summary>
    public required IFusionCache MemoryCache { get; init; }

    /// <summary>
    /// Gets the culture service.
    /// </summary>
    public required ICultureService CultureService { get; init; }

    /// <summary>
    /// Gets the settings service.
    /// </summary>
    public required ISettingsService SettingsService { get; init; }

    /// <summary>
    /// Gets the users service.
    /// </summary>
    public required IUsersService UsersService { get; init; }

    /// <summary>
    /// Gets the data source authentication type extractor.
    /// </summary>
    public required IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> DataSourceAuthenticationTypeExtractor { get; init; }

    /// <summary>
    /// Gets the data configuration service.
    /// </summary>
    public required IDataConfigService DataConfigService { get; init; }
    /// <summary>
    /// Empty() sets this to a non-null settings record whose sections are all null, so callers
    /// holding an empty instance must check each section, not only Settings.
    /// </summary>
    public required DataHandlerSettings Settings { get; init; }
    
    /// <summary>
    /// Null in an instance from Empty(), so code that tags logs or traces with it must accept a
    /// missing id.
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
    /// Unlike every other member this has a setter, so it can be reassigned after construction; a
    /// copy made with a with-expression keeps whichever provider was set when the copy was made.
    /// </summary>
    public required IDwhSchemasProvider DwhSchemasProvider { get; set; }
    
    public required IMetaInformationService<List<LowCardinalityMetaInformationDTO>> LowCardinalityMetaInformationService{ get; init; }
    
    /// <summary>
    /// Every section is required, so building settings by hand needs all four, even where a caller
    /// uses only one.
    /// </summary>
    public sealed record DataHandlerSettings
    {
        /// <summary>
        /// This holds cache settings and is separate from the outer MemoryCache property, which is
        /// the cache itself.
        /// </summary>
        public required MemoryCacheSettings MemoryCache { get; init; }
        public required DatabaseSettings DatabaseSettings { get; init; }
        public required QueryConstructionSettings QueryConstructionSettings { get; init; }
        public required DataSourceSettings DataSourceSettings { get; init; }
    }

    /// <summary>
    /// Returns an empty instance of the DataHandlerConfig.
    /// </summary>
    /// <returns>An empty DataHandlerConfig instance.</returns>
    public static DataHandlerConfig Empty() => new ()
    {
        Database = null,
        QueryDataService = null,
        DataHandlersService = null,
        FormulasService = null,
        CredentialsService = null,
        FilesService = null,
        Localizer = null,
        Logger = null,
        LoggerFactory = null,
        MemoryCache = null,
        CultureService = null,
        SettingsService = null,
        UsersService = null,
        DataSourceAuthenticationTypeExtractor = null,
        DataConfigService = null,
        RequestId = null,
        Settings = new ()
        {
            MemoryCache = null,
            DatabaseSettings = null,
            QueryConstructionSettings = null,
            DataSourceSettings = null
        },
        TraceEventsLogger = null,
        ClickhouseConnectionFactory = null,    
        DBConnectionsFactory = null,
        LowCardinalityMetaInformationService = null,
        SubDatasetsService = null,
        ApplicationDataContainer = null,
        DwhService = null,
        TransformationFactory = null,
        DataSetLoadChecker = null,
        DwhSchemasProvider = null
    };
}
