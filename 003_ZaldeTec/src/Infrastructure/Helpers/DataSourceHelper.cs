/*
 * Picks an application's data source from its lowest-Id application dataset. A direct dataset
 * keeps its own source unless that source is a read-only DWH, in which case the service's
 * read-only DWH is used. All other cases get the read-write DWH.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers;

public sealed class DataSourceHelper
{
    /// <summary>
    ///     Returns DwhReadAndWrite, or ReadOnly dwh (depends on application datasource) OR DataSource (for dataset direct)
    /// </summary>
    public static async Task<DataSource> GetDataSourceAsync(ZaldeTecDatabaseContext db, int applicationId, IDwhService _dwhService, CancellationToken cToken = default)
    {
        var ads = await db.ApplicationDataSets
            .Include(i => i.DataSet)
            .ThenInclude(etlTable => etlTable.DataSource)
            .OrderBy(x => x.Id)
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId, cToken);

        Task<DataSource> defaultDwhTask = null;

        // Caches the read-write DWH task so the service is called at most once, and only on the
        // paths that need it.
        Task<DataSource> GetDefaultDwhTask() => defaultDwhTask ??= _dwhService.GetDwhReadAndWriteAsync(cToken);

        if (ads is null)
        {
            return await GetDefaultDwhTask();
        }

        if (!ads.DataSet.IsDirect)
        {
            return await GetDefaultDwhTask();
        }

        // Both casts expect an EtlTable and throw InvalidCastException for any other dataset.
        if (!DatasourceConditionsHelper.IsReadOnlyDwh(((EtlTable)ads.DataSet).DataSource))
        {
            return ((EtlTable)ads.DataSet).DataSource;
        }
        var dataSource = await _dwhService.GetDwhReadOnlyAsync(cToken);

        // Falls back to the read-write DWH when no read-only one is returned.
        return dataSource ?? await GetDefaultDwhTask();
    }
}
