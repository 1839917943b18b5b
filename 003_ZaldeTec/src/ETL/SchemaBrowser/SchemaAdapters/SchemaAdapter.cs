/*
 * Reads database catalog metadata for a data source and shapes it into schema, table and field
 * DTOs. Each subclass supplies the SQL text for the schema tree, the schema list and a paged table
 * list. The base class wraps that text in a QueryBuilder, runs it through the data handler and
 * groups the string rows by column position: 0 is the schema, 1 the table, 2 the field, 3 the type
 * and an optional 4 the constraint kind. The protected filter helpers narrow schema lists using
 * the data source's "ViewsSchemeName" and "ExcludeViewsSchemesName" parameters.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.ETL.SchemaBrowser.Services.Implementations;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters;

public abstract class SchemaAdapter : ISchemaAdapter
{
    /// <summary>
    /// The same handler builds the query, through DataHandlerHelper, and runs it. The filter
    /// helpers also cast it to AbstractDatabaseHandler, so there it must be that type or an
    /// InvalidCastException is thrown.
    /// </summary>
    protected readonly AbstractDataHandler DataHandler;
    
    protected SchemaAdapter(ILogger<SchemaBrowserService> logger, AbstractDataHandler dataHandler)
    {
        Logger = logger;
        DataHandler = dataHandler;
    }
    
    protected ILogger<SchemaBrowserService> Logger { get; set; }
    
    /// <summary>
    /// Keeps whole tree nodes, tables included, whose schema name passes GetFilteredSchemaNames,
    /// and keeps the tree's order.
    /// </summary>
    protected List<DataSourceSchemaTreeDto> GetReadOnlyDwhFilteredSchemaTree(DataSource dataSource, List<DataSourceSchemaTreeDto> schemaTree)
    {
        IEnumerable<string> filteredSchemaNames = GetFilteredSchemaNames(dataSource, schemaTree.Select(x => x.Name));
        return schemaTree.Where(w => filteredSchemaNames.Contains(w.Name)).ToList();
    }
    
    protected List<DataSourceSchemaDto> GetReadOnlyDwhFilteredSchemas(DataSource dataSource, List<DataSourceSchemaDto> schemas)
    {
        IEnumerable<string> filteredSchemaNames = GetFilteredSchemaNames(dataSource, schemas.Select(x => x.Name));
        return schemas.Where(w => filteredSchemaNames.Contains(w.Name)).ToList();
    }
    
    /// <summary>
    /// Throws InvalidOperationException when the data source has no "ViewsSchemeName" parameter,
    /// because First is used. The value "*" allows every schema except excluded ones; any other
    /// value allows only that exact name.
    /// </summary>
    private IEnumerable<string> GetFilteredSchemaNames(DataSource dataSource, IEnumerable<string> schemas)
    {
        AbstractDatabaseHandler handler = (AbstractDatabaseHandler)DataHandler;
        string schemeName = dataSource.Parameters.First(f => f.Name.Equals("ViewsSchemeName", StringComparison.OrdinalIgnoreCase)).Value;
        
        if (schemeName == "*")
        {
            // The excluded set is the handler's pagination-ignored schema plus the comma-separated
            // exclude parameter. Trim applies to the whole list, not to each entry, so "a, b"
            // excludes "a" and " b" but not "b".
            List<string> ignoredSchemesName =
            [
                handler.GetEtlPaginationIgnoredSchemaName(),
                
                ..(dataSource.Parameters.FirstOrDefault(f =>
                     f.Name.Equals("ExcludeViewsSchemesName", StringComparison.OrdinalIgnoreCase))?.Value ??
                 string.Empty).Trim().Split(',')
            ];
            
            return schemas.Where(w => !ignoredSchemesName.Contains(w)).ToList();
        }
        
        // Ordinal comparison, so the match is case-sensitive: "Sales" does not match "sales". The
        // result is lazy and is evaluated again by each Contains call in the callers.
        return schemas.Where(w => w.Equals(schemeName, StringComparison.Ordinal));
    }
    

    protected abstract string GetSchemaTreeQuery();
    
    public virtual async Task<List<DataSourceSchemaTreeDto>> GetSchemaTreeAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        List<DataSourceSchemaTreeDto> result = new List<DataSourceSchemaTreeDto>();
        
        IDatabaseSource handler = DataHandlerHelper.ToIDatabaseSource(DataHandler);
        string query = GetSchemaTreeQuery();
        
        Logger.LogTrace("Retrieving schema tree for data source {DataSourceId} in {DataSourceType}", dataSource.Id, dataSource.DataSourceType);
        
        QueryBuilder queryBuilder = new QueryBuilder(handler, query);
        
        // Rows are grouped by schema (column 0), and each group is grouped again by table (column
        // 1). GroupBy keeps the order in which each key first appears, so the output follows the
        // order of the query's rows.
        foreach (IGrouping<string, string[]> schemaGroup in (await DataHandler.GetDataSourceQueryResult(dataSource, true, queryBuilder, null, cToken: cToken)).QueryData.QueryResult.Select(s => s.Value).ToArray().GroupBy(g => g[0]))
        {
            List<DataSourceTableDto> tables = GetTablesFromGroupingQueryRows(schemaGroup.GroupBy(g => g[1]));
            
            result.Add(new DataSourceSchemaTreeDto
            {
                Name = schemaGroup.Key,
                Tables = tables
            });
        }
        
        return result;
    }
    protected abstract string GetSchemasQuery();

    public virtual async Task<List<DataSourceSchemaDto>> GetSchemasAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        IDatabaseSource handler = DataHandlerHelper.ToIDatabaseSource(DataHandler);
        string query = GetSchemasQuery();
        
        Logger.LogTrace("Retrieving schemas for data source {DataSourceId} in {DataSourceType}", dataSource.Id, dataSource.DataSourceType);
        
        QueryBuilder queryBuilder = new QueryBuilder(handler, query);
        
        // Only column 0 is used here. Grouping reduces the rows to distinct schema names in
        // first-appearance order, so a schema query that returns one row per table still yields
        // each schema once.
        string[][] groupingQueryRows = (await DataHandler.GetDataSourceQueryResult(dataSource, true, queryBuilder, null, cToken: cToken)).QueryData.QueryResult.Select(s => s.Value).ToArray();
        
        List<DataSourceSchemaDto> schemas = [];
        
        foreach (IGrouping<string, string[]> schemaGroup in groupingQueryRows.GroupBy(g => g[0]))
        {
            schemas.Add(new DataSourceSchemaDto
            {
                Name = schemaGroup.Key
            });
        }
        
        return schemas;
    }
    
    /// <summary>
    /// The subclass decides how cursor, limit and searchString shape the SQL. This base method
    /// passes them along unchanged and only logs them.
    /// </summary>
    protected abstract string GetTablesQuery(string schemaName, string cursor, int limit, string searchString);

    public virtual async Task<List<DataSourceTableDto>> GetTablesAsync(DataSource dataSource, string schemaName, string cursor, int limit, string searchString, CancellationToken cToken = default)
    {
        IDatabaseSource handler = DataHandlerHelper.ToIDatabaseSource(DataHandler);
        string query = GetTablesQuery(schemaName, cursor, limit, searchString);
        
        Logger.LogTrace("Retrieving tables for data source {DataSourceId} in {DataSourceType}. SchemaName: '{SchemaName}', Cursor: '{Cursor}', Limit: {Limit}, SearchString: '{SearchString}'", dataSource.Id, dataSource.DataSourceType, schemaName, cursor, limit, searchString);
        
        QueryBuilder queryBuilder = new QueryBuilder(handler, query);
        
        // Grouping uses only the table name in column 1, so rows for equally named tables in
        // different schemas end up in one DataSourceTableDto.
        IEnumerable<IGrouping<string, string[]>> groupingQueryRows = (await DataHandler.GetDataSourceQueryResult(dataSource, true, queryBuilder, null, cToken: cToken)).QueryData.QueryResult.Select(s => s.Value).ToArray().GroupBy(g => g[1]);
        
        return GetTablesFromGroupingQueryRows(groupingQueryRows);
    }

    protected List<DataSourceTableDto> GetTablesFromGroupingQueryRows(IEnumerable<IGrouping<string, string[]>> groupingQueryRows)
    {
        List<DataSourceTableDto> tables = [];
        
        // A single list instance is shared as Keys by every field from rows with four or fewer
        // columns, so adding to one such field's Keys changes all of them.
        List<string> emptyKeysList = new List<string>();
        
        foreach (IGrouping<string, string[]> tableGroup in groupingQueryRows)
        {
            DataSourceTableDto table = new DataSourceTableDto
            {
                Name = tableGroup.Key,
                Fields = new List<DataSourceFieldDto>()
            };
            
            foreach (string[] fields in tableGroup)
            {
                string? keyType = null;
                
                // A row with a fifth column can repeat a field once per constraint, so fields are
                // merged by name. For example, rows (id, int, PRIMARY KEY) and (id, int, FOREIGN
                // KEY) give one field, id, with Keys [primary, foreign]. Any other constraint text
                // leaves keyType null, and the field is still added with no new key.
                if (fields.Length > 4)
                {
                    if (fields[4] == "PRIMARY KEY")
                    {
                        keyType = "primary";
                    }
                    else if (fields[4] == "FOREIGN KEY")
                    {
                        keyType = "foreign";
                    }
                    
                    // The name lookup scans the table's fields for every row. It relies on this
                    // branch having added each name at most once, because SingleOrDefault throws
                    // if it finds two.
                    DataSourceFieldDto? oldField = table.Fields.SingleOrDefault(f => f.Name == fields[2]);
                    
                    if (oldField is not null)
                    {
                        if (keyType is not null && !oldField.Keys.Contains(keyType))
                        {
                            oldField.Keys.Add(keyType);
                        }
                    }
                    else
                    {
                        List<string> newKeysList = new List<string>();
                        
                        if (keyType is not null)
                        {
                            newKeysList.Add(keyType);
                        }
                        
                        table.Fields.Add(new DataSourceFieldDto
                        {
                            Name = fields[2],
                            Type = fields[3],
                            Keys = newKeysList
                        });
                    }
                }
                else
                {
                    // Short rows are appended without checking for duplicates, so repeated rows
                    // for the same field give repeated entries.
                    table.Fields.Add(new DataSourceFieldDto
                    {
                        Name = fields[2],
                        Type = fields[3],
                        Keys = emptyKeysList
                    });
                }
            }
            
            tables.Add(table);
        }
        
        return tables;
    }
}
