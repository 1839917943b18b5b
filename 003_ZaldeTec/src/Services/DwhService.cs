/*
 * Finds data-warehouse data sources in the database context and decides whether a data set is
 * served through the warehouse. The writable lookups load the source's parameters and must find
 * exactly one match; when none is found they log an error and throw. The read-only lookup returns
 * null when nothing matches. UseDwh answers from the data set's loaded data source when it has
 * one, and otherwise queries by the data set's source id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
    public sealed class DwhService : IDwhService
    {
        private readonly ILogger<DwhService> _logger;
        private readonly ZaldeTecDatabaseContext _db;

        public DwhService(ILogger<DwhService> logger, ZaldeTecDatabaseContext db)
        {
            _logger = logger;
            _db = db;
        }

        /// <summary>
        /// SingleOrDefault throws if more than one source matches the writable-warehouse condition;
        /// if none matches, the logged exception is thrown instead.
        /// </summary>
        public DataSource GetDwhReadAndWrite()
        {
            return _db
                .DataSources
                .Include(s => s.Parameters)
                .SingleOrDefault(DatasourceConditionsHelper.IsWritableDwhExpression)
                ?? throw CreateDwhNotFoundException();
        }

        public async Task<DataSource> GetDwhReadAndWriteAsync(CancellationToken cToken = default)
        {
            return await _db
                .DataSources
                .Include(s => s.Parameters)
                .SingleOrDefaultAsync(DatasourceConditionsHelper.IsWritableDwhExpression, cToken).ConfigureAwait(false)
                ?? throw CreateDwhNotFoundException();
        }

        /// <summary>
        /// Parameters are not loaded here, and several matches are allowed: the first one wins.
        /// </summary>
        public Task<DataSource?> GetDwhReadOnlyAsync(CancellationToken cToken = default)
        {
            return _db
                .DataSources
                .FirstOrDefaultAsync(DatasourceConditionsHelper.IsReadOnlyDwhExpression, cToken);
        }

        public bool UseDwh(DataSet dataset)
        {
            ArgumentNullException.ThrowIfNull(dataset, nameof(dataset));

            if (!dataset.IsDirect)
            {
                // "Интегрированные" наборы данных требуют наличия ETL
                return true;
            }

            // "Прямые" наборы данных нормально подключаются как без, так и с ETL:
            // - напрямую к СУБД, как без ETL, когда sourceDbConnection равен null, таблица была загружена в КИ с помощью LOAD
            // - с помощью ETL и DWH, когда sourceDbConnection не равен null

            if (dataset.DataSource is not null)
            {
                // A loaded data source is trusted as it is, so no database round trip is made.
                return dataset.DataSource.Category == DataSourceCategory.DWH;
            }

            // No row with this id, or a row of another category, gives false.
            return _db.DataSources.Any(x => x.Id == dataset.DataSourceId && x.Category == DataSourceCategory.DWH);
        }

        /// <summary>
        /// The error is logged at the point of creation, so callers only need to throw the returned
        /// exception.
        /// </summary>
        private InvalidOperationException CreateDwhNotFoundException()
        {
            var message = $"Data connection is not found: {nameof(DataSetsService)}.{nameof(GetDwhReadAndWriteAsync)}";

            _logger.LogError(message);

            return new InvalidOperationException(message);
        }
    }
}
