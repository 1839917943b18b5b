using ZaldeTec.Core.Enums;
using ZaldeTec.DataWarehouseConnectionHandlers;

namespace ZaldeTec.DataConnectionHandlers.Interfaces;

/// <summary>
/// Creates connection handlers for data sources and for the data warehouse.
/// </summary>
public interface IDataConnectionHandlerFactory
{
    /// <summary>
    /// A handler for the warehouse whose type is read from the read/write warehouse definition on
    /// every call.
    /// </summary>
    Task<IDataWarehouseConnectionHandler> CreateDataWarehouseConnectionHandlerAsync();

    /// <summary>
    /// A database connection handler for a data source of the given type.
    /// </summary>
    IDatabaseConnectionHandler CreateDatabaseConnectionHandler(DataSourceType dataSourceType);

    /// <summary>
    /// A data connection handler for a data source of the given type.
    /// </summary>
    IDataConnectionHandler CreateDataConnectionHandler(DataSourceType dataSourceType);
}
