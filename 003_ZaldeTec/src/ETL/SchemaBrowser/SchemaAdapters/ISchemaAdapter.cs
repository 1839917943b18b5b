/*
 * Declares how schema information for a data source is read at three levels: a full tree, the list
 * of schemas, and a page of tables in one schema.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities;
using ZaldeTec.ETL.SchemaBrowser.DTOs;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters;

public interface ISchemaAdapter
{
    Task<List<DataSourceSchemaTreeDto>> GetSchemaTreeAsync(
        DataSource dataSource,
        CancellationToken cToken = default
    );

    Task<List<DataSourceSchemaDto>> GetSchemasAsync(
        DataSource dataSource,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Tables are paged by a string cursor and an int limit and narrowed by searchString; the
    /// signature fixes no format for the cursor.
    /// </summary>
    Task<List<DataSourceTableDto>> GetTablesAsync(
        DataSource dataSource,
        string schemaName,
        string cursor,
        int limit,
        string searchString,
        CancellationToken cToken = default
    );
}
