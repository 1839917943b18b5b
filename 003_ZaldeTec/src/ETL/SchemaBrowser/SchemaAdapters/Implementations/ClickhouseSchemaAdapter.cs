/*
 * Specializes the shared warehouse adapter for ClickHouse by supplying query texts from file
 * resources and filling their placeholders. It also narrows the base-class results in three
 * ordered steps. First, non-warehouse sources are limited to their configured database unless the
 * configured schema series is All. Second, read-only warehouse sources go through the base
 * read-only filter. Third, the warehouse source loses its shadow-table and section-access schemas.
 * GetSchemaTreeAsync and GetSchemasAsync apply the same steps in the same order.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.SerializationTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters.Implementations;

public sealed class ClickhouseSchemaAdapter(
        ILogger<Services.Implementations.SchemaBrowserService> logger,
        AbstractDataHandler dataHandler)
    : DwhSchemaAdapter(logger, dataHandler)
{

    #region Protected Methods

    protected override string GetSchemaTreeQuery()
        => FileResources.SchemaTreeQueryClickhouse;

    protected override string GetSchemasQuery()
        => FileResources.SchemasQueryClickhouse;

    /// <summary>
    /// Each value is spliced in as a quoted literal with backslashes and then single quotes
    /// doubled, so O'B\x becomes 'O''B\\x'. An empty cursor or search becomes SQL null, and a null
    /// schema name becomes ''.
    /// </summary>
    protected override string GetTablesQuery(string schemaName, string cursor, int limit, string searchString)
    => FileResources.TablesQueryClickhouse
                    .Replace("@SchemaName", $"'{schemaName?.Replace("\\", "\\\\").Replace("'", "''")}'")
                    .Replace("@CursorValue", string.IsNullOrEmpty(cursor) ? "null" : $"'{cursor.Replace("\\", "\\\\").Replace("'", "''")}'")
                    .Replace("@LimitValue", limit.ToString())
                    .Replace("@SearchString", string.IsNullOrEmpty(searchString) ? "null" : $"'{searchString.Replace("\\", "\\\\").Replace("'", "''")}'");

    /// <summary>
    /// Uses the same literal escaping as GetTablesQuery, applied only to the schema name.
    /// </summary>
    protected override string GetDwhTablesQuery(string schemaName)
        => FileResources.DwhTablesQueryClickhouse.Replace("@SchemaName", $"'{schemaName?.Replace("\\", "\\\\").Replace("'", "''")}'");

    #endregion

    #region ISchemaAdapter

    public override async Task<List<DataSourceSchemaTreeDto>> GetSchemaTreeAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        // Throws InvalidCastException if the injected handler is not an AbstractDatabaseHandler,
        // and this happens before the base query runs.
        AbstractDatabaseHandler databaseHandler = (AbstractDatabaseHandler)DataHandler;
        List<DataSourceSchemaTreeDto> result = await base.GetSchemaTreeAsync(dataSource, cToken);

        // For non-warehouse data sources whose schema series is limited to the connection settings, only the configured database
        // is kept, compared case-sensitively. The indexer throws if the prepared parameters lack
        // "Database".
        if (dataSource.Category != DataSourceCategory.DWH
            && databaseHandler.GetEtlPaginationClickhouseSchemaSeries() != SchemasSeries.All)
        {
            var parameters = DataHandler.PrepareDataSourceFieldParameters(dataSource.Parameters);
            string database = parameters["Database"];

            result = result
                .Where(x => string.Equals(x.Name, database, StringComparison.Ordinal))
                .ToList();
        }

        // Runs after the database narrowing, so it sees only what that step kept.
        if (DatasourceConditionsHelper.IsReadOnlyDwh(dataSource))
        {
            result = GetReadOnlyDwhFilteredSchemaTree(dataSource, result);
        }

        // Shadow-table and section-access schemas are hidden only from the warehouse (DWH) data source, which
        // never reach the database filter above.
        if (DataSourceCategory.DWH == dataSource.Category)
        {
            // Only for source datasources
            result.RemoveAll(x => DwhSchemaHelper.CheckSchemaNameForStoringShadowTables(x.Name) || DwhSchemaHelper.CheckSchemaNameForSectionAccessTables(x.Name));
        }

        return result;
    }

    /// <summary>
    /// Applies the same three filters as GetSchemaTreeAsync in the same order, so both views list
    /// the same schemas.
    /// </summary>
    public override async Task<List<DataSourceSchemaDto>> GetSchemasAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        AbstractDatabaseHandler databaseHandler = (AbstractDatabaseHandler)DataHandler;
        List<DataSourceSchemaDto> result = await base.GetSchemasAsync(dataSource, cToken);

        // As in the tree method, the comparison is ordinal, so a configured "Sales" does not keep
        // a schema named "sales".
        if (dataSource.Category != DataSourceCategory.DWH
            && databaseHandler.GetEtlPaginationClickhouseSchemaSeries() != SchemasSeries.All)
        {
            var parameters = DataHandler.PrepareDataSourceFieldParameters(dataSource.Parameters);
            string database = parameters["Database"];

            result = result
                .Where(x => string.Equals(x.Name, database, StringComparison.Ordinal))
                .ToList();
        }

        if (DatasourceConditionsHelper.IsReadOnlyDwh(dataSource))
        {
            result = GetReadOnlyDwhFilteredSchemas(dataSource, result);
        }

        if (DataSourceCategory.DWH == dataSource.Category)
        {
            // Only for source datasources
            result.RemoveAll(x => DwhSchemaHelper.CheckSchemaNameForStoringShadowTables(x.Name) || DwhSchemaHelper.CheckSchemaNameForSectionAccessTables(x.Name));
        }

        return result;
    }

    #endregion

}
