/*
 * Declares a single listing of warehouse tables in one schema of a data source, without the
 * cursor, limit or search string that ISchemaAdapter.GetTablesAsync takes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities;
using ZaldeTec.ETL.SchemaBrowser.DTOs;

namespace ZaldeTec.ETL.SchemaBrowser.SchemaAdapters;

public interface IDwhSchemaAdapter
{
    Task<List<DataSourceTableDto>> GetDwhTablesAsync(
        DataSource dataSource,
        string schemaName,
        CancellationToken cToken = default
    );
}
