using ZaldeTec.DataHandlers;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.ETL.SchemaBrowser.Services.Implementations;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

/// <summary>
/// Adapter for Oracle and Hana database handling
/// </summary>
public sealed class OracleSchemaAdapter(ILogger<SchemaBrowserService> logger, AbstractDataHandler dataHandler) : SchemaAdapter(logger, dataHandler), ISchemaAdapter
{
    #region Public Methods
    
    /// <inheritdoc />
    protected override string GetSchemaTreeQuery() => FileResources.SchemaTreeQueryOracle;
    
    /// <inheritdoc />
    protected override string GetSchemasQuery() => FileResources.SchemasQueryOracle;

    /// <inheritdoc />
    protected override string GetTablesQuery(string schemaName, string cursor, int limit, string searchString) =>
        FileResources.TablesQueryOracle
            .Replace(":SchemaName", $"'{EscapeLiteral(schemaName)}'")
            .Replace(":CursorValue", string.IsNullOrEmpty(cursor) ? "null" : $"'{EscapeLiteral(cursor)}'")
            .Replace(":LimitValue",  limit.ToString())
            .Replace(":SearchString",  string.IsNullOrEmpty(searchString) ? "null" : $"'{EscapeLiteral(searchString)}'");

    #endregion

    #region Private Methods

    /// <summary>
    /// Doubles single quotes so that the value stays inside its SQL literal
    /// </summary>
    private static string? EscapeLiteral(string? value) => value?.Replace("'", "''");

    #endregion
}
