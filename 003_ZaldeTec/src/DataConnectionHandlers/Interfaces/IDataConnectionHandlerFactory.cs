using ZaldeTec.Core.Enums;
using ZaldeTec.DataWarehouseConnectionHandlers;

namespace ZaldeTec.DataConnectionHandlers.Interfaces;

/// <summary>
/// Builds connection handlers; every call builds a new handler on the current request's services.
/// </summary>
public interface IDataConnectionHandlerFactory
{
    IDataConnectionHandler CreateDataConnectionHandler(DataSourceType dataSourceType);

    IDatabaseConnectionHandler CreateDatabaseConnectionHandler(DataSourceType dataSourceType);

    /// <summary>
    /// Only PostgreSQL and ClickHouse can be the warehouse; other types throw.
    /// </summary>
    IDataWarehouseConnectionHandler CreateDataWarehouseConnectionHandler(DataSourceType dataSourceType);

    /// <summary>
    /// The handler of the configured read-and-write warehouse.
    /// </summary>
    Task<IDataWarehouseConnectionHandler> CreateDataWarehouseConnectionHandlerAsync();
}
