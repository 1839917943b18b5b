/*
 * Declares lookups of handler objects for data sources, data warehouses, ETL tables, file sources
 * and REST API sources. Overloads pick a handler from a DataSource, a DataSet, an EtlTable or a
 * bare DataSourceType, and return either typed interfaces or abstract base handlers. Three
 * EtlTable overloads take an etl flag that defaults to false.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;

namespace ZaldeTec.Services.Interfaces;

public interface IDataHandlersService
{
    /// <summary>
    /// Returns an IDataWarehouse from a DataSource. It sits beside the DataSet and DataSourceType
    /// warehouse overloads.
    /// </summary>
    IDataWarehouse GetCastedDataWarehouseHandler(DataSource datasource);
    AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable, bool etl = false);
    IDatabaseSource GetDatabaseSourceHandler(DataSourceType dataSourceType);
    IDatabaseSource GetDatabaseSourceHandler(EtlTable etlTable, bool etl = false);
    AbstractDataHandler GetDataHandler(DataSource dataSource);
    AbstractDataHandler GetDataHandler(DataSourceType dataSourceType);
    AbstractDataHandler GetDataHandler(EtlTable etlTable);
    IDataSource GetDataSourceHandler(DataSourceType dataSourceType);
    IDataSource GetDataSourceHandler(EtlTable etlTable, bool etl = false);
    IDataWarehouse GetDataWarehouseHandler(DataSet dataset);
    IDataWarehouse GetDataWarehouseHandler(DataSourceType dataSourceType);
    /// <summary>
    /// This and the next two members return the default warehouse as an interface, as an abstract
    /// handler and as a storable handler.
    /// </summary>
    IDataWarehouse GetDefaultDataWarehouse();
    AbstractDataWarehouseHandler GetDefaultDataWarehouseHandler();
    IStorable GetDefaultStorableHandler();
    QueryBuilder GetEmptyQueryBuilderDefaultDataWarehouse();
    IDatabaseSource GetEtlDatabaseSourceHandler(DataSource datasource);
    IDataSource GetEtlDatasourceHandler(DataSource datasource);
    IFileDataSource GetFileDataSourceHandler(DataSource dataSource);
    IFileDataSource GetFileDataSourceHandler(DataSourceType dataSourceType);
    IRestAPIDataSource GetRestAPIDataSourceHandler(DataSource dataSource);
    IRestAPIDataSource GetRestAPIDataSourceHandler(DataSourceType dataSourceType);
    /// <summary>
    /// Returns a bool and writes dataSourceCategory through the out parameter.
    /// </summary>
    bool TryGetDataSourceCategory(DataSourceType type, out DataSourceCategory dataSourceCategory);
}
