using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ETL.SchemaBrowser.Factories;
using ZaldeTec.ETL.SchemaBrowser.SchemaAdapters;
using ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;
using ZaldeTec.ETL.SchemaBrowser.Services.Implementations;

namespace ZaldeTec.ETL.SchemaBrowser.Factories.Implementations;

/// <summary>
/// Factory responsible for creating instances of schema browsing strategies
/// </summary>
public sealed class SchemaAdapterFactory(ILogger<SchemaBrowserService> logger, IDataHandlersService dataHandlersService) : ISchemaAdapterFactory
{
    #region Private Fields

    private readonly ILogger<SchemaBrowserService> _logger = logger;
    private readonly IDataHandlersService _dataHandlersService = dataHandlersService;

    #endregion

    #region Public Methods

    /// <inheritdoc />
    public ISchemaAdapter CreateSchemaAdapter(DataSource dataSource)
    {
        // Fails before the handler lookup, so a null source never reaches the data handlers
        // service.
        ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));

        // The adapter is chosen by the handler's Type, not by a field of the data source.
        var dataHandler = _dataHandlersService.GetDataHandler(dataSource);
        // A new adapter bound to this handler is built on every call, sharing the logger. SAP HANA
        // uses the Oracle adapter. Trino gets its own adapter rather than the generic ODBC one.
        ISchemaAdapter schemaAdapter = dataHandler.Type switch
        {
            DataSourceType.PostgreSQL => new PostgresSchemaAdapter(_logger, dataHandler),
            DataSourceType.MSSQL => new SqlServerSchemaAdapter(_logger, dataHandler),
            DataSourceType.Clickhouse => new ClickhouseSchemaAdapter(_logger, dataHandler),
            DataSourceType.Oracle or DataSourceType.OdbcSapHana => new OracleSchemaAdapter(_logger, dataHandler),
            DataSourceType.ApacheHive => new ApacheHiveSchemaAdapter(_logger, dataHandler),
            DataSourceType.OdbcMySql => new MysqlSchemaAdapter(_logger, dataHandler),
            DataSourceType.OdbcFirebird => new FirebirdSchemaAdapter(_logger, dataHandler),
            DataSourceType.ODBC => new OdbcSchemaAdapter(_logger, dataHandler),
            DataSourceType.OdbcTrino => new OdbcTrinoSchemaAdapter(_logger, dataHandler),
            _ => throw new NotSupportedException("Database schema adapter is not implemented for the specified data source type"),
        };

        return schemaAdapter;
    }

    #endregion
}
