/*
 * Fetches the table and column layout of one DWH schema by running a schema-specific query through
 * the data handler and turning the flat result rows into table DTOs. Derived adapters supply the
 * query text. GetDwhTablesAsync wraps that text in a QueryBuilder, runs it against the data
 * source, groups the rows by table name and passes the groups to the base class's
 * GetTablesFromGroupingQueryRows.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.ETL.SchemaBrowser.Services.Implementations;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters;

public abstract class DwhSchemaAdapter : SchemaAdapter, IDwhSchemaAdapter
{
    /// <summary>
    /// Derived adapters return the query for the given schema; its column order must match the row
    /// layout noted below, since grouping reads the table name by position.
    /// </summary>
    protected abstract string GetDwhTablesQuery(string schemaName);
    
    protected DwhSchemaAdapter(
        ILogger<SchemaBrowserService> logger,
        AbstractDataHandler dataHandler) 
            : base(logger, dataHandler)
    {
    }
    
    public async Task<List<DataSourceTableDto>> GetDwhTablesAsync(
        DataSource dataSource, string schemaName, CancellationToken cToken = default)
    {
        var databaseSource = DataHandler.ToIDatabaseSource();
        var query = GetDwhTablesQuery(schemaName);
        
        Logger.LogTrace("Retrieving DWH tables for data source {DataSourceId} in {DataSourceType}. SchemaName: '{SchemaName}'", 
            dataSource.Id, 
            dataSource.DataSourceType,
            schemaName);

        var queryBuilder = new QueryBuilder(databaseSource, query);
        var queryResult = await DataHandler.GetDataSourceQueryResult(dataSource, true, queryBuilder, null, cToken: cToken);
        // Each result entry's Value is one row; the grouping below uses index 1 of every row, so
        // the query must put the table name second.
        var queryResultJsonDocument = queryResult.QueryData.QueryResult
            .Select(s => s.Value).ToArray();
        
        // [columnNumGlobal, tableName, columnDescription, columnNumNative, columnName, DataType, IsNullable]
        var dbTableStructures = queryResultJsonDocument.GroupBy(g => g[1]);
        
        return GetTablesFromGroupingQueryRows(dbTableStructures);
    }
}
