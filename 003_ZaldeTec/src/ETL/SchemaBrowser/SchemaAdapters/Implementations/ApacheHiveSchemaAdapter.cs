/*
 * Exposes a Hive data source as one schema, the configured database or "default", by running plain
 * "show tables in" and "describe" statements through the data handler. Each public method resolves
 * the database name again from the prepared data source parameters. GetSchemaTreeAsync describes
 * every table in turn. GetTablesAsync sorts and pages the table list in memory before describing
 * only the tables on that page. The logger and data handler, set once in the constructor, are the
 * only state.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

public sealed class ApacheHiveSchemaAdapter : ISchemaAdapter
{
    #region Constants

    /// <summary>
    /// Key looked up in the prepared parameters; when it is missing, every method falls back to the
    /// database name "default".
    /// </summary>
    private const string DATABASE_PARAM_NAME = "Database";

    #endregion

    #region Fields

    private readonly ILogger<Services.Implementations.SchemaBrowserService> mLogger;
    private readonly AbstractDataHandler mDataHandler;

    #endregion

    #region Constructors

    public ApacheHiveSchemaAdapter(
        ILogger<Services.Implementations.SchemaBrowserService> logger,
        AbstractDataHandler dataHandler)
    {
        mLogger = logger;
        mDataHandler = dataHandler;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// For schema "sales" this gives "show tables in sales"; callers read only column 0 of each
    /// result row as a table name.
    /// </summary>
    private static string ShowTablesQuery(string schemaName) => $"show tables in {schemaName}";

    /// <summary>
    /// For "sales" and "orders" this gives "describe sales.orders"; callers read column 0 as the
    /// column name and column 1 as its type.
    /// </summary>
    private static string DescribeTableQuery(string schemaName, string tableName) => $"describe {schemaName}.{tableName}";

    #endregion

    #region ISchemaAdapter

    /// <summary>
    /// Runs one query for the table list plus one describe per table, awaited one after another, so
    /// the time grows with the table count; the result always holds exactly one schema entry.
    /// </summary>
    public async Task<List<DataSourceSchemaTreeDto>> GetSchemaTreeAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        List<DataSourceSchemaTreeDto> result = new List<DataSourceSchemaTreeDto>();
        IDatabaseSource databaseSource = mDataHandler.ToIDatabaseSource();

        mLogger.LogTrace("Retrieving schema tree for data source {DataSourceId} in {DataSourceType}",
            dataSource.Id,
            dataSource.DataSourceType);

        Dictionary<string, string> preparedParameters = databaseSource.PrepareDataSourceFieldParameters(dataSource.Parameters);

        var databaseName = preparedParameters.ContainsKey(DATABASE_PARAM_NAME) ? preparedParameters[DATABASE_PARAM_NAME] : "default";

        var schemaData = new DataSourceSchemaTreeDto
        {
            Name = databaseName,
            Tables = new List<DataSourceTableDto>()
        };

        QueryBuilder tableQueryBuilder = new QueryBuilder(databaseSource, ShowTablesQuery(databaseName));
        // The same argument pattern is used for every query in this file; forwarding cToken lets a
        // long run of per-table describes be cancelled between calls.
        QueryResult tablesResult = await mDataHandler.GetDataSourceQueryResult(dataSource, true, tableQueryBuilder, new(), true, true, cToken: cToken);

        // A result row with no columns would make s[0] throw.
        List<string> tableNames = tablesResult.QueryData.QueryResult.Values.Select(s => s[0]).ToList();

        foreach (var tableName in tableNames)
        {
            var tableData = new DataSourceTableDto
            {
                Name = tableName,
                Fields = new List<DataSourceFieldDto>()
            };

            QueryBuilder fieldQueryBuilder = new QueryBuilder(databaseSource, DescribeTableQuery(databaseName, tableName));
            QueryResult fieldsResult = await mDataHandler.GetDataSourceQueryResult(dataSource, true, fieldQueryBuilder, new(), true, true, cToken: cToken);

            // Each describe row becomes one field, in row order, and needs at least two columns or
            // the indexing throws; Keys stays empty because describe output is not read for keys.
            foreach (string[] row in fieldsResult.QueryData.QueryResult.Values)
            {
                var fieldData = new DataSourceFieldDto
                {
                    Name = row[0],
                    Type = row[1],
                    Keys = new List<string>()
                };

                tableData.Fields.Add(fieldData);
            }

            schemaData.Tables.Add(tableData);
        }

        result.Add(schemaData);
        return result;
    }

    /// <summary>
    /// No query is run, because the only schema is the configured database name, so the task is
    /// already completed when returned.
    /// </summary>
    public Task<List<DataSourceSchemaDto>> GetSchemasAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        List<DataSourceSchemaDto> result = new List<DataSourceSchemaDto>();
        IDatabaseSource databaseSource = mDataHandler.ToIDatabaseSource();

        mLogger.LogTrace("Retrieving schemas for data source {DataSourceId} in {DataSourceType}",
            dataSource.Id,
            dataSource.DataSourceType);

        Dictionary<string, string> preparedParameters = databaseSource.PrepareDataSourceFieldParameters(dataSource.Parameters);

        var databaseName = preparedParameters.ContainsKey(DATABASE_PARAM_NAME) ? preparedParameters[DATABASE_PARAM_NAME] : "default";

        result.Add(new DataSourceSchemaDto { Name = databaseName });

        return Task.FromResult(result);
    }

    public async Task<List<DataSourceTableDto>> GetTablesAsync(DataSource dataSource, string schemaName, string cursor, int limit, string searchString, CancellationToken cToken = default)
    {
        mLogger.LogTrace("Retrieving tables for data source {DataSourceId} in {DataSourceType}. SchemaName: '{SchemaName}', Cursor: '{Cursor}', Limit: {Limit}, SearchString: '{SearchString}'",
            dataSource.Id,
            dataSource.DataSourceType,
            schemaName,
            cursor,
            limit,
            searchString);

        IDatabaseSource databaseSource = mDataHandler.ToIDatabaseSource();
        Dictionary<string, string> preparedParameters = databaseSource.PrepareDataSourceFieldParameters(dataSource.Parameters);

        var databaseName = preparedParameters.ContainsKey(DATABASE_PARAM_NAME) ? preparedParameters[DATABASE_PARAM_NAME] : "default";

        // Only the configured database is listed as a schema; string != is ordinal and
        // case-sensitive, so "Sales" against "sales" returns an empty page without querying.
        if (databaseName != schemaName)
        {
            return await Task.FromResult(new List<DataSourceTableDto>());
        }

        QueryBuilder tableQueryBuilder = new QueryBuilder(databaseSource, ShowTablesQuery(databaseName));
        QueryResult tablesResult = await mDataHandler.GetDataSourceQueryResult(dataSource, true, tableQueryBuilder, new(), true, true, cToken: cToken);

        var tables = tablesResult.QueryData.QueryResult.Values.Select(s => s[0]);

        if (!string.IsNullOrWhiteSpace(searchString))
        {
            tables = tables.Where(t => t.Contains(searchString, StringComparison.InvariantCultureIgnoreCase) || true);
        }

        // The cursor is the last name of the previous page: SkipWhile drops names up to it and
        // Skip(1) drops the cursor itself. For sorted [a, b, c, d], cursor "b" and limit 2, the
        // page is [c, d]. A cursor that is not in the list skips everything and gives an empty
        // page, and a limit of 0 also gives an empty page.
        IEnumerable<string> paginationTables = tables.Order()
            .SkipWhile(t => (!string.IsNullOrEmpty(cursor) && t != cursor))
            .Skip(!string.IsNullOrEmpty(cursor) ? 1 : 0)
            .Take(limit);

        List<DataSourceTableDto> result = new List<DataSourceTableDto>();

        foreach (var tableName in paginationTables)
        {
            var tableData = new DataSourceTableDto
            {
                Name = tableName,
                Fields = new List<DataSourceFieldDto>()
            };

            QueryBuilder fieldQueryBuilder = new QueryBuilder(databaseSource, DescribeTableQuery(databaseName, tableName));
            QueryResult fieldsResult = await mDataHandler.GetDataSourceQueryResult(dataSource, true, fieldQueryBuilder, new(), true, true, cToken: cToken);

            List<DataSourceFieldDto> fields = new List<DataSourceFieldDto>();

            // If there is no search, or the table name contains it (ignoring case), the table
            // keeps all its columns. Otherwise only matching columns are kept: with search "id",
            // table "orders" and columns id and total, the fields are [id].
            bool fullMatch = string.IsNullOrWhiteSpace(searchString) || tableName.Contains(searchString, StringComparison.InvariantCultureIgnoreCase);

            foreach (var rowData in fieldsResult.QueryData.QueryResult.Values)
            {
                var columnName = rowData[0];

                if (fullMatch || columnName.Contains(searchString, StringComparison.InvariantCultureIgnoreCase))
                {
                    var fieldData = new DataSourceFieldDto
                    {
                        Name = rowData[0],
                        Type = rowData[1],
                        Keys = new List<string>()
                    };

                    fields.Add(fieldData);
                }
            }

            // A table is dropped when neither its name nor any column matched, so a page can hold
            // fewer than limit entries.
            if (fullMatch || fields.Count > 0)
            {
                tableData.Fields = fields;

                result.Add(tableData);
            }
        }

        return result;
    }

    #endregion
}
