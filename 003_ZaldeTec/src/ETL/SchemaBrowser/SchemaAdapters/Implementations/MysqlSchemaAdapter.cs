/*
 * Supplies MySQL query texts to the shared adapter and fills the table query's placeholders with
 * quoted literals.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.DataHandlers;
using ZaldeTec.Resources.FileResources;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

public sealed class MysqlSchemaAdapter(
        ILogger<Services.Implementations.SchemaBrowserService> logger,
        AbstractDataHandler dataHandler)
    : SchemaAdapter(logger, dataHandler)
{
    #region Protected Methods

    protected override string GetSchemaTreeQuery()
        => FileResources.SchemaTreeQueryMysql;

    protected override string GetSchemasQuery()
        => FileResources.SchemasQueryMysql;

    /// <summary>
    /// Backslashes and then single quotes are doubled, so a'b\c becomes 'a''b\\c'. A null schema
    /// name becomes '', and an empty cursor or search becomes SQL null.
    /// </summary>
    protected override string GetTablesQuery(string schemaName, string cursor, int limit, string searchString)
        => FileResources.TablesQueryMysql
            .Replace("@SchemaName", $"'{schemaName?.Replace("\\", "\\\\").Replace("'", "''")}'")
            .Replace("@CursorValue", string.IsNullOrEmpty(cursor) ? "null" : $"'{cursor.Replace("\\", "\\\\").Replace("'", "''")}'")
            .Replace("@LimitValue", limit.ToString())
            .Replace("@SearchString", string.IsNullOrEmpty(searchString) ? "null" : $"'{searchString.Replace("\\", "\\\\").Replace("'", "''")}'");

    #endregion
}
