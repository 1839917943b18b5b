/*
 * Serves schema browsing for data sources. For each call it gets an adapter from the factory and
 * asks it for schemas, a schema tree or tables. For writable DWH sources it then fills in readable
 * aliases looked up in the application database and sorts by them. A schema name is parsed into a
 * license prefix and a data source id, and only schemas whose prefix matches the first
 * dash-separated part of the license UID take their data source's name as alias. A table name is
 * parsed into a data set id, whose owning data source's name becomes the alias, and temporary
 * technical tables are dropped.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.ETL.SchemaBrowser.Factories;
using ZaldeTec.ETL.SchemaBrowser.SchemaAdapters;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.ETL.SchemaBrowser.Services.Implementations;

/// <inheritdoc cref="ISchemaBrowserService" />
public sealed class SchemaBrowserService : ISchemaBrowserService, IDwhSchemaBrowserService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ISchemaAdapterFactory _schemaAdapterFactory;

    public SchemaBrowserService(ZaldeTecDatabaseContext db, ISchemaAdapterFactory schemaAdapterFactory)
    {
        _db = db;
        _schemaAdapterFactory = schemaAdapterFactory;
    }

    #region ISchemaBrowserService

    /// <summary>
    /// Plain sources get the adapter's tree unchanged; writable DWH sources get schema and table
    /// aliases resolved, and the tree is re-sorted by alias.
    /// </summary>
    public async Task<List<DataSourceSchemaTreeDto>> GetSchemaTreeAsync(DataSource dataSource,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        var schemaAdapter = _schemaAdapterFactory.CreateSchemaAdapter(dataSource);
        var schemaTree = await schemaAdapter.GetSchemaTreeAsync(dataSource, cToken);
        if (dataSource.IsWritableDwh())
        {
            await ResolveDwhSchemaTreeAliasesAsync(schemaTree, cToken);
            return DwhSchemaHelper.SortSchemaTreeByAliases(schemaTree);
        }
        return schemaTree;
    }
    
    /// <summary>
    /// Same flow as GetSchemaTreeAsync but for the flat schema list, so no table aliasing is done.
    /// </summary>
    public async Task<List<DataSourceSchemaDto>> GetSchemasAsync(DataSource dataSource,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        var schemaAdapter = _schemaAdapterFactory.CreateSchemaAdapter(dataSource);
        var schemaList = await schemaAdapter.GetSchemasAsync(dataSource, cToken);
        if (dataSource.IsWritableDwh())
        {
            await ResolveDwhSchemaAliasesAsync(schemaList, cToken);
            return DwhSchemaHelper.SortSchemasByAliases(schemaList);
        }
        return schemaList;
    }
    
    public async Task<List<DataSourceTableDto>> GetTablesAsync(
        DataSource dataSource,
        string? schemaName,
        string? cursor,
        int limit,
        string? searchString,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        // A negative limit throws before the schema name is checked.
        ArgumentOutOfRangeException.ThrowIfNegative(limit);
        var schemaAdapter = _schemaAdapterFactory.CreateSchemaAdapter(dataSource);

        if (string.IsNullOrEmpty(schemaName))
            throw new InvalidOperationException("Table pagination requires not empty schema name");

        // A zero limit returns an empty list without querying the data source.
        if (limit == 0)
            return new List<DataSourceTableDto>();
        
        var tableList = await schemaAdapter.GetTablesAsync(dataSource, schemaName, cursor, limit, searchString, cToken);
        return tableList;
    }
    
    /// <summary>
    /// Получить список таблиц для конкретной схемы из data source типа PostgreSQL или Clickhouse
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task<List<DataSourceTableDto>> GetDwhTablesAsync(
        DataSource dataSource,
        string schemaName,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        
        // Only PostgreSQL or Clickhouse sources in the DB or DWH category pass; all other
        // combinations throw before any adapter is created.
        if (dataSource.DataSourceType is not (DataSourceType.PostgreSQL or DataSourceType.Clickhouse))
            throw new InvalidOperationException("DWH table pagination is only available for PostgreSQL and Clickhouse");
        
        if (dataSource.Category is not (DataSourceCategory.DB or DataSourceCategory.DWH))
            throw new InvalidOperationException("For the specified pagination type, the data source category must be a database or DWH");

        if (string.IsNullOrEmpty(schemaName))
            throw new InvalidOperationException("DWH table pagination requires not empty schema name");

        var schemaAdapter = _schemaAdapterFactory.CreateSchemaAdapter(dataSource);
        // The adapter must also implement IDwhSchemaAdapter, as DwhSchemaAdapter subclasses do;
        // otherwise the call throws.
        if (schemaAdapter is not IDwhSchemaAdapter dwhSchemaAdapter)
            throw new InvalidOperationException("Could not get IDwhSchemaAdapter instance");
        
        var tableList = await dwhSchemaAdapter.GetDwhTablesAsync(dataSource, schemaName, cToken);
        // Aliasing also drops temporary technical tables, so the returned list can be shorter than
        // the adapter's.
        tableList = await ResolveDwhTableAliasesAsync(tableList, cToken);
        return DwhSchemaHelper.SortDwhTablesByAliases(tableList);
    }

    #endregion
    
    #region IDwhSchemaBrowserService

    public async Task ResolveDwhSchemaTreeAliasesAsync(
        IReadOnlyList<DataSourceSchemaTreeDto> schemaTree,
        CancellationToken cToken = default)
    {
        // FirstAsync throws when no license config row exists, so alias resolution needs one.
        var license = await _db.BILicenseConfigs.FirstAsync(cToken);
        // The prefix is the lowercased text before the first dash, e.g. a UID of AB12-CD34 gives
        // "ab12".
        var licenseUidFirstPart = license.LicenseUID.Split("-")[0].ToLower();
        
        // Only schemas whose names parse yield a data source id; duplicates are removed before the
        // database lookup.
        var dataSourceIds = schemaTree
            .Select(s => DwhSchemaHelper.ParseSchemaNameOrDefault(s.Name)?.Item2)
            .Where(data => data.HasValue)
            .Distinct();
        // Keys pair the lowercased prefix with the data source id so a parsed schema tuple can be
        // looked up directly.
        var dbDataSourceNames = await _db.DataSources
            .Where(ds => dataSourceIds.Contains(ds.Id))
            .ToDictionaryAsync(
                s => (licenseUidFirstPart, s.Id),
                s => s.Name,
                cToken);
        
        foreach (var schema in schemaTree)
        {
            var parsed = DwhSchemaHelper.ParseSchemaNameOrDefault(schema.Name);
            
            // A parsed schema with another license's prefix is skipped whole, including its
            // tables; unparsed schemas still get table aliasing.
            if (parsed is not null && !string.Equals(parsed.Value.Item1, licenseUidFirstPart, StringComparison.OrdinalIgnoreCase))
                continue;

            // Resolve DS name/alias using DB for DWH schemas
            if (parsed is not null && dbDataSourceNames.TryGetValue(parsed.Value, out var dbName) && !string.IsNullOrWhiteSpace(dbName))
                schema.Alias = dbName;

            // Nested tables aliases and sorting
            schema.Tables = await ResolveDwhTableAliasesAsync(schema.Tables.AsReadOnly(), cToken);
        }
    }
    
    /// <summary>
    /// Resolves DWH table aliases using a single batched query to all data sets
    /// </summary>
    private async Task<List<DataSourceTableDto>> ResolveDwhTableAliasesAsync(
        IReadOnlyList<DataSourceTableDto> tables, CancellationToken cToken = default)
    {
        // Collects the distinct data set ids parsed from table names; names without an id are left
        // out.
        var dataSetIds = tables
            .Select(t => DwhSchemaHelper.ParseDataSetIdFromTableNameOrNull(t.Name))
            .Where(id => id.HasValue)
            .Distinct();
        
        // Data sets with no data source are excluded, so their tables end up without an alias.
        var dsIdNameMap = await _db.DataSets
            .Where(ds => dataSetIds.Contains(ds.Id) && ds.DataSource != null)
            .Select(ds => new { ds.Id, ds.Name, DatasourceName = ds.DataSource!.Name })
            .ToDictionaryAsync(
                ds => ds.Id, 
                s => (s.Name, s.DatasourceName), 
                cToken);

        var result = new List<DataSourceTableDto>();
        
        // Temporary technical tables are left out of the result entirely.
        foreach (var table in tables.Where(t => !DwhSchemaHelper.CheckIsTempTechTable(t.Name)))
        {
            var id = DwhSchemaHelper.ParseDataSetIdFromTableNameOrNull(table.Name);
            // The alias is the owning data source's name, not the data set's name; when no id
            // parses or no match is found it is reset to null, overwriting any earlier alias.
            if (id.HasValue)
                table.Alias = dsIdNameMap.TryGetValue(id.Value, out var result2) ? result2.DatasourceName : null;
            else
                table.Alias = null;
            
            // The same table objects are returned, so aliases are also set on the caller's
            // instances.
            result.Add(table);
        }
        
        return result;
    }

    /// <summary>
    /// Mirrors ResolveDwhSchemaTreeAliasesAsync for flat schema DTOs, setting only the schema
    /// alias.
    /// </summary>
    private async Task ResolveDwhSchemaAliasesAsync(
        IReadOnlyList<DataSourceSchemaDto> schemaTree,
        CancellationToken cToken = default)
    {
        var license = await _db.BILicenseConfigs.FirstAsync(cToken);
        var licenseUidFirstPart = license.LicenseUID.Split("-")[0].ToLower();
        
        var dataSourceIds = schemaTree
            .Select(s => DwhSchemaHelper.ParseSchemaNameOrDefault(s.Name)?.Item2)
            .Where(data => data.HasValue)
            .Distinct();
        var dbDataSourceNames = await _db.DataSources
            .Where(ds => dataSourceIds.Contains(ds.Id))
            .ToDictionaryAsync(
                s => (licenseUidFirstPart, s.Id),
                s => s.Name,
                cToken);
        
        foreach (var schema in schemaTree)
        {
            var parsed = DwhSchemaHelper.ParseSchemaNameOrDefault(schema.Name);
            
            // Schemas with another license's prefix keep whatever alias they already had.
            if (parsed is not null && !string.Equals(parsed.Value.Item1, licenseUidFirstPart, StringComparison.OrdinalIgnoreCase))
                continue;

            // Resolve DS name/alias using DB for DWH schemas
            if (parsed is not null && dbDataSourceNames.TryGetValue(parsed.Value, out var dbName) && !string.IsNullOrWhiteSpace(dbName))
                schema.Alias = dbName;
        }
    }
    #endregion
}
