/*
 * Two data source helpers backed by the database context: one loads a source's parameters only
 * when none are attached in memory, the other decides whether the source may be scheduled from an
 * "is_shared" parameter row and the source's category.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DatasourceModelExtensions
{
    public static async Task<List<DataSourceParameter>> EnsureParametersLinkedAsync(
        this DataSource datasource,
        ZaldeTecDatabaseContext zaldeTecDbContext,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(datasource);
        ArgumentNullException.ThrowIfNull(zaldeTecDbContext);

        // An empty collection counts the same as null and triggers the query; a non-empty one is
        // returned as is, even if it holds only some of the stored rows.
        if (datasource.Parameters is null || datasource.Parameters.Count == 0)
        {
            datasource.Parameters = await zaldeTecDbContext.DataSourceParameters
                .Where(dsp => dsp.DataSourceId == datasource.Id)
                .ToListAsync(cToken);
        }

        return datasource.Parameters;
    }

    public static async Task<bool> CheckSchedulePossibleAsync(
        this DataSource dataSource,
        ZaldeTecDatabaseContext zaldeTecDbContext,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        ArgumentNullException.ThrowIfNull(zaldeTecDbContext);

        // File sources can be scheduled only when an "is_shared" parameter is exactly "True" (the older
        // copy .2.cs: CsvViaClickhouse; the message: SchedulingLockForSharedFiles). Every other category
        // is always schedulable.
        var isShared = await zaldeTecDbContext.DataSourceParameters
            .AnyAsync(x => x.DataSource.Id == dataSource.Id &&
                           x.Name == "is_shared" &&
                           x.Value == "True", cToken);

        // The parameter query runs for every category, including those that pass on category
        // alone.
        return isShared || dataSource.Category != DataSourceCategory.File;
    }
}
