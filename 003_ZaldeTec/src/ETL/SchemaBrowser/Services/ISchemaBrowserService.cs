/*
 * Service layer that mirrors ISchemaAdapter member for member, with the same three methods and
 * identical parameters, returning the schema tree, the schema list and one page of tables.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities;
using ZaldeTec.ETL.SchemaBrowser.DTOs;

namespace ZaldeTec.ETL.SchemaBrowser.Services;

public interface ISchemaBrowserService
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
    /// The cursor is a string rather than a number, so callers treat the paging position as an
    /// opaque value handed back to this method.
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
