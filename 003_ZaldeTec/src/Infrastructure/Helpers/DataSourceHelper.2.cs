using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers
{
    public sealed class DataSourceHelper
    {
        /// <summary>
        /// This method determines which data source is more preferred after a few checks.
        /// First of all it retrieves dwh read and write (main dwh),
        /// then if application datasets do not exists, it returns main dwh in return,
        /// but in progress of checks, if dataset is not direct, it always chooses dwh read and write (main dwh).
        /// If dataSource for dataset is dwh read only - then returns dwh read only (or main dwh if there is none),
        /// otherwise returns the dataSource of the dataset.
        /// </summary>
        public static async Task<DataSource> GetDataSourceAsync(ZaldeTecDatabaseContext db, int applicationId, IDwhService _dwhService, CancellationToken cToken = default)
        {
            // Only the first linked dataset decides the result. With no ordering, which row comes
            // first is whatever the database returns.
            var dataSets = await db.ApplicationDataSets.Include(i => i.DataSet).ThenInclude(etlTable => etlTable.DataSource)
                                   .Where(x => x.ApplicationId == applicationId)
                                   .ToListAsync(cToken);

            // Fetched even when datasets exist, because it is the result for non-direct datasets
            // and the fallback when no read-only warehouse is found.
            var defaultDwh = await _dwhService.GetDwhReadAndWriteAsync(cToken);

            if (dataSets.Count == 0) return defaultDwh;

            var dataSet = dataSets[0];

            return !dataSet.DataSet.IsDirect
                       ? defaultDwh
                       : dataSet.DataSet.DataSource.IsReadOnlyDwh()
                           ? await _dwhService.GetDwhReadOnlyAsync(cToken) ?? defaultDwh
                           : dataSet.DataSet.DataSource;
        }

        /// <summary>
        /// Returns null when the id is not found. The entity is not tracked, so changes to it are
        /// not saved through this context.
        /// </summary>
        public static Task<DataSource> GetDataSourceByIdAsync(ZaldeTecDatabaseContext db, int dataSourceId, CancellationToken cToken = default)
        {
            return db.DataSources.Include(i => i.Parameters)
                     .AsNoTracking()
                     .FirstOrDefaultAsync(f => f.Id == dataSourceId, cToken);
        }
    }
}
