/*
 * Serves generic ODBC sources with the common query resources and wraps each base call so that any
 * exception is logged and returned as an empty list. Callers therefore see the same result for a
 * failing source as for an empty one. The schema list and the schema tree are built from the same
 * query text. The class is not sealed, so other adapters can derive from it.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.Resources.FileResources;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

public class OdbcSchemaAdapter(
        ILogger<Services.Implementations.SchemaBrowserService> logger,
        AbstractDataHandler dataHandler)
    : SchemaAdapter(logger, dataHandler)
{

    #region Protected Methods

    protected override string GetSchemaTreeQuery()
        => FileResources.SchemaTreeQueryCommon;

    protected override string GetSchemasQuery()
        => FileResources.SchemaTreeQueryCommon;

    /// <summary>
    /// Only single quotes are doubled, with no backslash handling. A null schema name becomes '',
    /// and an empty cursor or search becomes SQL null.
    /// </summary>
    protected override string GetTablesQuery(string schemaName, string cursor, int limit, string searchString)
        => FileResources.TablesQueryCommon
            .Replace("@SchemaName", $"'{schemaName?.Replace("'", "''")}'")
            .Replace("@CursorValue", string.IsNullOrEmpty(cursor) ? "null" : $"'{cursor.Replace("'", "''")}'")
            .Replace("@LimitValue", limit.ToString())
            .Replace("@SearchString", string.IsNullOrEmpty(searchString) ? "null" : $"'{searchString.Replace("'", "''")}'");

    #endregion

    #region ISchemaAdapter

    public override async Task<List<DataSourceSchemaTreeDto>> GetSchemaTreeAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        // Catching Exception also catches OperationCanceledException, so a cancelled request ends
        // in an empty list instead of propagating.
        try
        {
            return await base.GetSchemaTreeAsync(dataSource, cToken);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Cannot get schema tree for data source {Id}: \"{Name}\"", dataSource.Id, dataSource.Name);
            return new List<DataSourceSchemaTreeDto>();
        }
    }

    public override async Task<List<DataSourceSchemaDto>> GetSchemasAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        try
        {
            return await base.GetSchemasAsync(dataSource, cToken);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Cannot get schemas for data source {Id}: \"{Name}\"", dataSource.Id, dataSource.Name);
            return new List<DataSourceSchemaDto>();
        }
    }

    /// <summary>
    /// Failures here are logged with the same message text as the schema tree failures, and the
    /// call still returns an empty page.
    /// </summary>
    public override async Task<List<DataSourceTableDto>> GetTablesAsync(DataSource dataSource, string schemaName, string cursor, int limit, string searchString, CancellationToken cToken = default)
    {
        try
        {
            return await base.GetTablesAsync(dataSource, schemaName, cursor, limit, searchString, cToken);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Cannot get schema tree for data source {Id}: \"{Name}\"", dataSource.Id, dataSource.Name);
            return new List<DataSourceTableDto>();
        }
    }

    #endregion
}
