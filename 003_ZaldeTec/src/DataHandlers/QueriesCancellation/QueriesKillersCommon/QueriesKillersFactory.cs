/*
 * Maps a DMS type to a query killer. ClickHouse gets a new ClickHouseQueryKiller built from the
 * connection string with its own logger, and any other type gets null.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.QueriesCancellation.ClickHouse;
using ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;

namespace ZaldeTec.DataHandlers.QueriesCancellation.QueriesKillersCommon;

[Obsolete("Use CancellableClickHouseCommandRegistrationHelper")]
public sealed class QueriesKillersFactory : IQueriesKillersFactory
{
    private readonly ILoggerFactory _loggerFactory;


    public QueriesKillersFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public IQueryKiller? GetQueriesKillerOrDefault(DMSType DMSTypeInstance, string connectionString)
    {
        // Each call builds a new killer with its own connection, which the caller is expected to
        // dispose.
        return DMSTypeInstance switch
        {
            DMSType.ClickHouse => new ClickHouseQueryKiller(connectionString,
                _loggerFactory.CreateLogger<ClickHouseQueryKiller>()),
            _ => default
        };
    }
}
