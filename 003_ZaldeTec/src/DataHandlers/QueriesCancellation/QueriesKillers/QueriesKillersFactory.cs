/*
 * Maps a database type to a query killer. Only ClickHouse yields one, built from the given
 * connection string with a logger from the injected factory. Any other type returns null, so
 * callers must handle a missing killer.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.QueriesCancellation.ClickHouse;
using ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;
using ZaldeTec.DataHandlers.QueriesCancellation.QueriesKillersCommon;

namespace ZaldeTec.DataHandlers.QueriesCancellation.QueriesKillers;

[Obsolete("Use CancellableClickHouseCommandRegistrationHelper")]
public class QueriesKillersFactory : IQueriesKillersFactory
{
    private readonly ILoggerFactory _loggerFactory;

    public QueriesKillersFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public IQueryKiller? GetQueriesKillerOrDefault(DMSType DMSTypeInstance, string connectionString)
    {
        // A new killer is built on each call and nothing is cached.
        return DMSTypeInstance switch
        {
            DMSType.ClickHouse => new ClickHouseQueryKiller(connectionString, _loggerFactory.CreateLogger<ClickHouseQueryKiller>()),
            _ => default
        };
    }
}
