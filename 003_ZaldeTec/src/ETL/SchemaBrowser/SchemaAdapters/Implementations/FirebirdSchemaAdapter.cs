/*
 * Supplies Firebird query texts to the shared adapter and fills the colon-prefixed placeholders of
 * the table query.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.DataHandlers;
using ZaldeTec.Resources.FileResources;
using System;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

public sealed class FirebirdSchemaAdapter(
        ILogger<Services.Implementations.SchemaBrowserService> logger,
        AbstractDataHandler dataHandler)
    : SchemaAdapter(logger, dataHandler)
{
    #region Protected Methods

    protected override string GetSchemaTreeQuery()
        => FileResources.SchemaTreeQueryFirebird;

    protected override string GetSchemasQuery()
        => FileResources.SchemasQueryFirebird;

    /// <summary>
    /// No schema placeholder is filled. Only single quotes are doubled, and backslashes are left as
    /// is. An empty cursor or search becomes SQL null, and the limit is inserted as its decimal
    /// text.
    /// </summary>
    protected override string GetTablesQuery(string schemaName, string cursor, int limit, string searchString)
        => FileResources.TablesQueryFirebird
            .Replace(":CursorValue", string.IsNullOrEmpty(cursor) ? "null" : $"'{cursor.Replace("'", "''")}'")
            .Replace(":LimitValue", limit.ToString())
            .Replace(":SearchString", string.IsNullOrEmpty(searchString) ? "null" : $"'{searchString.Replace("'", "''")}'");

    #endregion
}
