/*
 * Bundles the dependencies and per-request values passed to handler constructors; every member is
 * required, so an object initializer must set each one. MemoryCache and DwhSchemasProvider have
 * set accessors, so unlike the init-only members they can be reassigned after construction.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.DataConnectionHandlers;

public sealed record DataConnectionHandlerConfig
{
    public required ZaldeTecDatabaseContext DatabaseContext { get; init; }
    public required ICredentialsService CredentialsService { get; init; }
    public required IUsersService UsersService { get; init; }
    public required IClickhouseConnectionFactory ClickhouseConnectionFactory { get; init; }
    public required ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; init; }
    public required ILoggerFactory LoggerFactory { get; init; }
    public required ILogger<DataSetsService> Logger { get; init; }
    public required IStringLocalizer<SharedResource> Localizer { get; init; }
    public required DataHandlerSettings Settings { get; init; }
    /// <summary>
    /// Required but may be empty; query tagging is skipped when it is null or empty.
    /// </summary>
    public required string RequestId { get; init; }
    public required ICacheService MemoryCache { get; set; }
    public required IDwhSchemasProvider DwhSchemasProvider { get; set; }

}
