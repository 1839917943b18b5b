/*
 * Browses PostgreSQL schemas through the DWH base adapter, which this class feeds with SQL
 * templates from FileResources. Schema names, cursors and search strings are quoted and escaped
 * before they replace the @ placeholders, and an empty cursor or search string becomes the SQL
 * keyword null. The tree and schema listings first take the base result and then, only for a data
 * source the helper marks as a read-only DWH, pass it through the base filtering methods.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.ETL.SchemaBrowser.Services.Implementations;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

/// <summary>
/// Adapter for PostgreSQL database handling
/// </summary>
public sealed class PostgresSchemaAdapter(ILogger<SchemaBrowserService> logger, AbstractDataHandler dataHandler) : DwhSchemaAdapter(logger, dataHandler), ISchemaAdapter, IDwhSchemaAdapter
{ 
    #region Public Methods

    /// <inheritdoc />
    protected override string GetSchemaTreeQuery() => FileResources.SchemaTreeQueryPostgres;
    
    /// <inheritdoc />
    protected override string GetSchemasQuery() => FileResources.SchemasQueryPostgres;
    
    /// <inheritdoc />
    protected override string GetTablesQuery(string schemaName, string cursor, int limit, string searchString) =>
        FileResources.TablesQueryPostgres
            .Replace("@SchemaName", $"'{EscapeLiteral(schemaName)}'")
            .Replace("@CursorValue", string.IsNullOrEmpty(cursor) ? "null" : $"'{EscapeLiteral(cursor)}'")
            .Replace("@LimitValue",  limit.ToString())
            .Replace("@SearchString",  string.IsNullOrEmpty(searchString) ? "null" : $"'{EscapeLiteral(searchString)}'");
    
    /// <inheritdoc />
    protected override string GetDwhTablesQuery(string schemaName) =>
        FileResources.DwhTablesQueryPostgres
            .Replace("@SchemaName", $"'{EscapeLiteral(schemaName)}'");

    /// <inheritdoc />
    public override async Task<List<DataSourceSchemaTreeDto>> GetSchemaTreeAsync(DataSource dataSource, CancellationToken cToken = new CancellationToken())
    {
        // The base implementation builds the full tree; filtering is applied only afterwards.
        var result = await base.GetSchemaTreeAsync(dataSource, cToken);
        // Data sources that are not read-only DWH get the unfiltered base result.
        if (DatasourceConditionsHelper.IsReadOnlyDwh(dataSource))
            result = GetReadOnlyDwhFilteredSchemaTree(dataSource, result);
        return result;
    }

    /// <inheritdoc />
    public override async Task<List<DataSourceSchemaDto>> GetSchemasAsync(DataSource dataSource,
        CancellationToken cToken = new CancellationToken())
    {
        // Same pattern as the tree: base listing first, then the optional read-only DWH filter.
        var result = await base.GetSchemasAsync(dataSource, cToken);
        if (DatasourceConditionsHelper.IsReadOnlyDwh(dataSource))
            result = GetReadOnlyDwhFilteredSchemas(dataSource, result);
        // Either the base list unchanged or the filtered list, never both.
        return result;
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Doubles single quotes so that the value stays inside its SQL literal
    /// </summary>
    private static string? EscapeLiteral(string? value) => value?.Replace("'", "''");

    #endregion
}
