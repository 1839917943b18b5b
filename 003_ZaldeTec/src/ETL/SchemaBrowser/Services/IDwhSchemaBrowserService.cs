/*
 * Service-level counterpart of IDwhSchemaAdapter, with the same GetDwhTablesAsync signature
 * returning the warehouse tables of one schema.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities;
using ZaldeTec.ETL.SchemaBrowser.DTOs;

namespace ZaldeTec.ETL.SchemaBrowser.Services;

public interface IDwhSchemaBrowserService
{
    Task<List<DataSourceTableDto>> GetDwhTablesAsync(
        DataSource dataSource,
        string schemaName,
        CancellationToken cToken = default
    );
}
