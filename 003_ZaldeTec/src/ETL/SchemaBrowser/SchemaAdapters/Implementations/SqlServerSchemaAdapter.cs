using ZaldeTec.DataHandlers;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.ETL.SchemaBrowser.Services.Implementations;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

/// <summary>
/// Represents the adapter for SQLServer datasource.
/// </summary>
public sealed class SqlServerSchemaAdapter(ILogger<SchemaBrowserService> logger, AbstractDataHandler dataHandler)
    : SchemaAdapter(logger, dataHandler), ISchemaAdapter
{
    #region Public Methods
    
    /// <inheritdoc />
    protected override string GetSchemaTreeQuery() => FileResources.SchemaTreeQuerySqlServer;

    /// <inheritdoc />
    protected override string GetSchemasQuery() => FileResources.SchemasQuerySqlServer;

    /// <inheritdoc />
    protected override string GetTablesQuery(string schemaName, string cursor, int limit, string searchString) =>
        FileResources.TablesQuerySqlServer
            .Replace("@SchemaName", $"N'{EscapeLiteral(schemaName)}'")
            .Replace("@CursorValue", string.IsNullOrEmpty(cursor) ? "null" : $"N'{EscapeLiteral(cursor)}'")
            .Replace("@LimitValue", limit.ToString())
            .Replace("@SearchString",  string.IsNullOrEmpty(searchString) ? "null" : $"N'{EscapeLiteral(searchString)}'");

    #endregion

    #region Private Methods

    /// <summary>
    /// Doubles single quotes so that the value stays inside its SQL literal
    /// </summary>
    private static string? EscapeLiteral(string? value) => value?.Replace("'", "''");

    #endregion

}
