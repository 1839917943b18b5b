/*
 * Base class for data connection handlers: the constructor copies shared services and per-request
 * values from a DataConnectionHandlerConfig into protected properties with private setters, and
 * subclasses report their source type and describe their connection parameters. Derived handlers
 * read these properties instead of receiving the services themselves.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.ETL.Providers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DataHandlers;


namespace ZaldeTec.DataConnectionHandlers;

public abstract class AbstractDataConnectionHandler : IDataConnectionHandler
{
    public abstract DataSourceType Type { get; }

    protected ZaldeTecDatabaseContext DatabaseContext { get; private set; }
    protected ICredentialsService CredentialsService { get; private set; }
    protected IUsersService UsersService { get; private set; }
    protected IClickhouseConnectionFactory ClickhouseConnectionFactory { get; private set; }

    protected ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; private set; }

    protected ILoggerFactory LoggerFactory { get; private set; }
    protected ILogger<DataSetsService> Logger { get; private set; }
    protected IStringLocalizer<SharedResource> Localizer { get; private set; }
    protected DataHandlerSettings Settings { get; private set; }

    /// <summary>
    /// Per-request identifier; the database handler writes it into each query's comment when it is
    /// not null or empty.
    /// </summary>
    protected string RequestId { get; private set; }
    /// <summary>
    /// Cache consulted by the database handler when query results are cached.
    /// </summary>
    protected ICacheService MemoryCache { get; private set; }

    /// <summary>
    /// The setters are private, so these values stay fixed for the handler's lifetime once copied
    /// from the config.
    /// </summary>
    protected AbstractDataConnectionHandler(DataConnectionHandlerConfig values)
    {
        DatabaseContext = values.DatabaseContext;
        CredentialsService = values.CredentialsService;
        UsersService = values.UsersService;
        Localizer = values.Localizer;
        Logger = values.Logger;
        LoggerFactory = values.LoggerFactory;
        Settings = values.Settings;
        TraceEventsLogger = values.TraceEventsLogger;
        ClickhouseConnectionFactory = values.ClickhouseConnectionFactory;
        RequestId = values.RequestId;
        MemoryCache = values.MemoryCache;
    }

    /// <summary>
    /// Besides listing required names, the database handler treats a connection string as plain
    /// text only when every one of these names appears in it.
    /// </summary>
    public abstract string[] GetRequiredParameters();

    public abstract List<ParameterWithLocalization> GetDataSourceParameters();

    public abstract Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false);
}
