/*
 * Database-backed helpers for data sources. One fills a data source's parameter collection from
 * the database when needed; the other decides whether scheduling is allowed for the source.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DatasourceModelExtensions
{
    public static async Task<List<DataSourceParameter>> EnsureParametersLinkedAsync(this DataSource datasource, ZaldeTecDatabaseContext zaldeTecDbContext, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(datasource);
        ArgumentNullException.ThrowIfNull(zaldeTecDbContext);

        // A null or empty collection triggers the query, so a source that truly has no parameters
        // is queried again on each call. A non-empty collection is returned as is, without
        // checking the database.
        if (datasource.Parameters == null || datasource.Parameters.Count == 0)
            datasource.Parameters = await zaldeTecDbContext
                .DataSourceParameters
                .Where(dsp => dsp.DataSourceId == datasource.Id)
                .ToListAsync(cToken);

        return datasource.Parameters;
    }

    public static async Task<bool> CheckSchedulePossibleAsync(this DataSource dataSource, ZaldeTecDatabaseContext zaldeTecDbContext, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        ArgumentNullException.ThrowIfNull(zaldeTecDbContext);

        // The query runs in every case. Scheduling is possible when an is_shared parameter has the
        // value "True" (the text of true.ToString()), or when the category is anything other than
        // CsvViaClickhouse.
        return await zaldeTecDbContext.DataSourceParameters
                   .AnyAsync(x => x.DataSource.Id == dataSource.Id
                        && x.Name == "is_shared"
                        && x.Value == true.ToString(), cToken)
            || dataSource.Category != Core.Enums.DataSourceCategory.CsvViaClickhouse;
    }
}
