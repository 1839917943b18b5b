/*
 * Declares a lookup of data access handlers: database, data source, file, REST API, data warehouse
 * and storable handlers, resolved from a DataSource, a DataSet, an EtlTable or a bare
 * DataSourceType. Several of these have async variants. It also supplies the default warehouse and
 * an empty query builder for it. Several EtlTable overloads take an etl flag that is false by
 * default.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.Services.Interfaces;

public interface IDataHandlersService
{
    IDataWarehouse GetCastedDataWarehouseHandler(DataSource datasource);
    AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable ,bool etl = false);
    IDatabaseSource GetDatabaseSourceHandler(DataSourceType dataSourceType);
    IDatabaseSource GetDatabaseSourceHandler(EtlTable etlTable, bool etl = false);
    AbstractDataHandler GetDataHandler(DataSource dataSource);
    Task<AbstractDataHandler> GetDataHandlerAsync(DataSource dataSource, CancellationToken cToken = default);
    AbstractDataHandler GetDataHandler(DataSourceType dataSourceType);
    AbstractDataHandler GetDataHandler(EtlTable etlTable);
    IDataSource GetDataSourceHandler(DataSourceType dataSourceType);
    IDataSource GetDataSourceHandler(EtlTable etlTable, bool etl = false);
    IDataWarehouse GetDataWarehouseHandler(DataSet dataset);
    IDataWarehouse GetDataWarehouseHandler(DataSourceType dataSourceType);
    IDataWarehouse GetDefaultDataWarehouse();
    Task<IDataWarehouse> GetDefaultDataWarehouseAsync(CancellationToken cToken = default);
    AbstractDataWarehouseHandler GetDefaultDataWarehouseHandler();
    /// <summary>
    /// The Task itself is nullable here, so a caller that awaits it directly has to deal with a
    /// null task.
    /// </summary>
    Task<AbstractDataWarehouseHandler>? GetDefaultDataWarehouseHandlerAsync(CancellationToken cToken = default);
    IStorable GetDefaultStorableHandler();
    Task<IStorable> GetDefaultStorableHandlerAsync(CancellationToken cToken = default);
    QueryBuilder GetEmptyQueryBuilderDefaultDataWarehouse();
    IDatabaseSource GetEtlDatabaseSourceHandler(DataSource datasource);
    IDataSource GetEtlDatasourceHandler(DataSource datasource);
    IFileDataSource GetFileDataSourceHandler(DataSource dataSource);
    IFileDataSource GetFileDataSourceHandler(DataSourceType dataSourceType);
    IRestAPIDataSource GetRestAPIDataSourceHandler(DataSource dataSource);
    IRestAPIDataSource GetRestAPIDataSourceHandler(DataSourceType dataSourceType);
    /// <summary>
    /// Try pattern: the bool tells whether a category was found for the type, and the category
    /// comes back in the out parameter.
    /// </summary>
    bool TryGetDataSourceCategory(DataSourceType type, out DataSourceCategory dataSourceCategory);
}
