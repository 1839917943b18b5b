/*
 * Lists Trino catalogs, schemas, tables and columns over ODBC, reusing the ODBC adapter but
 * overriding its three public listing methods. Each method casts the shared DataHandler to a
 * database handler, reads the "Database" connection parameter (falling back to "default"), runs
 * queries through GetDataSourceQueryResult and maps the first result columns into the schema DTOs.
 * A "Database" value of the form "catalog.schema" limits the tree and schema lists to that one
 * schema; a plain value lists every schema of that catalog. The tree is built with SHOW
 * statements, while the schema and paged table lists fill SQL templates from FileResources with
 * escaped values.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ETL.SchemaBrowser.Services.Implementations;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

/// <summary>
/// Adapter for Trino database handling over ODBC
/// </summary>
public sealed class OdbcTrinoSchemaAdapter(ILogger<SchemaBrowserService> logger, AbstractDataHandler dataHandler)
    : OdbcSchemaAdapter(logger, dataHandler), ISchemaAdapter
{
    #region Public Methods
    
    /// <inheritdoc />
    private string GetSchemasQuery(string databaseName) =>
        FileResources.SchemasQueryOdbcTrino.Replace("{databaseName}", EscapeLiteral(databaseName));
    
    /// <inheritdoc />
    private string GetTablesQuery(string databaseName, string schemaName, string cursor, int limit,
        string searchString)  =>
        FileResources.TablesQueryOdbcTrino
            .Replace("{databaseName}", EscapeLiteral(databaseName))
            .Replace("{schemaName}", EscapeLiteral(schemaName))
            .Replace("{cursorValue}", EscapeLiteral(cursor))
            .Replace("{limitValue}", limit.ToString())
            .Replace("{searchString}", EscapeLiteral(searchString));

    /// <summary>
    /// Doubles single quotes so that the value stays inside its SQL literal
    /// </summary>
    private static string? EscapeLiteral(string? value) => value?.Replace("'", "''");

    /// <inheritdoc />
    public override async Task<List<DataSourceSchemaTreeDto>> GetSchemaTreeAsync(DataSource dataSource,
        CancellationToken cToken = new CancellationToken())
    {
        // Stays empty if the schema list comes back empty.
        var result = new List<DataSourceSchemaTreeDto>();

        // Retrieve the database handler for the specified data source
        AbstractDataHandler dataHandler = DataHandler;
        var databaseHandler = (AbstractDatabaseHandler)dataHandler;
        IDatabaseSource databaseSource = dataHandler.ToIDatabaseSource();

        // Extract the database connection parameter
        Dictionary<string, string> parameters = dataHandler.PrepareDataSourceFieldParameters(dataSource.Parameters);
        // For example "hive.sales" is split into the catalog "hive" and the schema "sales", while
        // "hive" alone lists every schema of "hive"; a value with more parts still uses only the
        // first two.
        var databaseName = parameters.ContainsKey("Database") ? parameters["Database"] : "default";
        var databaseParts = databaseName.Split(".");
        string[] schemas;
        if (databaseParts.Length > 1)
        {
            // No query is run here, so the schema is not checked to exist.
            schemas = new[] { databaseParts[1] };
        }
        else
        {
            
            // In this branch the name contains no dot, so the whole value is the catalog.
            QueryBuilder? schemaQuery = new(databaseSource, $"SHOW SCHEMAS FROM {databaseHandler.QuoteIdentifier(databaseName)}");
            // Only the first column of each row is read as the schema name.
            schemas = (await dataHandler.GetDataSourceQueryResult(dataSource, true, schemaQuery,
                null, cToken: cToken)).QueryData.QueryResult.Values.Select(s => s[0]).ToArray();
        }

        // Get first part of database name and extracts the database name
        databaseName = databaseParts[0];
        // The tree costs one SHOW TABLES per schema plus one SHOW COLUMNS per table, all awaited
        // one after another.
        foreach (var schemaName in schemas)
        {
            var schemaData = new DataSourceSchemaTreeDto()
            {
                Name = schemaName,
                Tables = new List<DataSourceTableDto>()
            };

            // Get the list of schema tables
            QueryBuilder? tableQuery =
                new(databaseSource, $"SHOW TABLES FROM {databaseHandler.QuoteIdentifier(databaseName)}.{databaseHandler.QuoteIdentifier(schemaName)}");
            QueryResult tablesResult = await dataHandler.GetDataSourceQueryResult(dataSource, true, tableQuery,
                null, cToken: cToken);
            
            // Only the first column of each row is read as the table name.
            var tableNames = tablesResult.QueryData.QueryResult.Values.Select(s => s[0]);
            foreach (var tableName in tableNames)
            {
                var tableData = new DataSourceTableDto()
                {
                    Name = tableName,
                    Fields = new List<DataSourceFieldDto>()
                };

                // Get the list of table fields
                QueryBuilder fieldQuery = new(databaseSource, $"SHOW COLUMNS FROM {databaseHandler.QuoteIdentifier(databaseName)}.{databaseHandler.QuoteIdentifier(schemaName)}.{databaseHandler.QuoteIdentifier(tableName)}");
                QueryResult fieldQueryResult = await dataHandler.GetDataSourceQueryResult(dataSource, true, fieldQuery,
                    null, cToken: cToken);
                
                var fieldRows = fieldQueryResult.QueryData.QueryResult.Values;
                // Column 0 of each row is the column name and column 1 its type; keys are always
                // left empty here.
                foreach (var fieldRow in fieldRows)
                {
                    var field = new DataSourceFieldDto()
                    {
                        Name = fieldRow[0],
                        Type = fieldRow[1],
                        Keys = new List<string>()
                    };

                    tableData.Fields.Add(field);
                }

                schemaData.Tables.Add(tableData);
            }

            result.Add(schemaData);
        }

        return result;
    }


    /// <inheritdoc />
    public override async Task<List<DataSourceSchemaDto>> GetSchemasAsync(DataSource dataSource,
        CancellationToken cToken = new CancellationToken())
    {
        // Retrieve the database handler for the specified data source
        AbstractDataHandler dataHandler = DataHandler;
        var databaseHandler = (AbstractDatabaseHandler)dataHandler;
        IDatabaseSource databaseSource = dataHandler.ToIDatabaseSource();

        // Extract the database connection parameter
        Dictionary<string, string> parameters = dataHandler.PrepareDataSourceFieldParameters(dataSource.Parameters);
        // Same "Database" fallback and split as in GetSchemaTreeAsync.
        var databaseName = parameters.ContainsKey("Database") ? parameters["Database"] : "default";
        var databaseParts = databaseName.Split('.');
        IEnumerable<string> schemas;
        if (databaseParts.Length > 1)
        {
            // As in the tree, "catalog.schema" yields just that one schema without querying.
            schemas = new[] { databaseParts[1] };
        }
        else
        {
            // The catalog name is escaped by doubling single quotes, so O'Brien becomes O''Brien,
            // before it is put into the template.
            var schemaNamesQuery = new QueryBuilder(databaseSource, GetSchemasQuery(databaseName));
            QueryResult schemaQueryResult =
                await dataHandler.GetDataSourceQueryResult(dataSource, true, schemaNamesQuery, null, cToken: cToken);
            schemas = schemaQueryResult.QueryData.QueryResult.Values.Select(s => s[0]);
        }

        // Only Name is set; Alias stays null.
        return schemas.Select(name => new DataSourceSchemaDto { Name = name }).ToList();
    }

    /// <inheritdoc />
    public override async Task<List<DataSourceTableDto>> GetTablesAsync(DataSource dataSource, string schemaName, string cursor,
        int limit, string searchString, CancellationToken cToken = new CancellationToken())
    {
        // Retrieve the database handler for the specified data source
        AbstractDataHandler dataHandler = DataHandler;
        var databaseHandler = (AbstractDatabaseHandler)dataHandler;
        IDatabaseSource databaseSource = dataHandler.ToIDatabaseSource();

        // Extract the database connection parameter
        var parameters = dataHandler.PrepareDataSourceFieldParameters(dataSource.Parameters);
        // The "Database" value is not split here, so a dotted value reaches the template in full.
        var databaseName = parameters.GetValueOrDefault("Database", "default");
        // The cursor and search string are escaped, and a null one makes its placeholder vanish,
        // since string.Replace removes the match when the new value is null; the limit is inserted
        // as its integer text.
        var query = GetTablesQuery(databaseName, schemaName, cursor, limit, searchString);
        var tablesQuery = new QueryBuilder(databaseSource, query);
        QueryResult result =
            await dataHandler.GetDataSourceQueryResult(dataSource, true, tablesQuery, null, cToken: cToken);
        // Each row holds table name, column name and type; grouping by the table name gives one
        // DTO per table, in order of first appearance, with its columns in row order.
        List<DataSourceTableDto> tables = result.QueryData.QueryResult.Values
            .GroupBy(row => row[0])
            .Select(group => new DataSourceTableDto()
            {
                Name = group.Key,
                Fields = group.Select(row => new DataSourceFieldDto
                {
                    Name = row[1],
                    Type = row[2],
                    Keys = new List<string>()
                }).ToList()
            })
            .ToList();


        // A table appears only if the query returned at least one column row for it.
        return tables;
    }
    #endregion
}
