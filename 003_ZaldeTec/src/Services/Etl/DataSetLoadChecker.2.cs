/*
 * Decides whether a table's dataset counts as loaded. It finds the newest data transfer job with
 * status 2, 3 or 4, then optionally compares that job's recorded transformation ids and dataset
 * query with the table's current ones. The caller's starting result is returned as is unless an
 * enabled check turns it false.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers.Sql;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.ETL;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl
{
    public class DataSetLoadChecker : IDataSetLoadCheckable
    {
        private readonly ZaldeTecDatabaseContext _db;

        public DataSetLoadChecker(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Checks if data source dataset was loaded to PGS storage.
        /// </summary>
        /// <returns>True if loaded, false otherwise.</returns>
        public async Task<bool> CheckDataSetLoadedAsync(EtlTable etlTable, bool optionalChecksResult, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default)
        {
            // The highest Id is taken as the newest job. The cast to int? makes MaxAsync return
            // null instead of throwing when no job matches.
            int? dataTransferJobInfosId = await _db.DataTransferJobInfos
                                                .Where(ji => ji.EtlTableId == etlTable.Id
                                                    && (ji.Status == 2 || ji.Status == 3 || ji.Status == 4))
                                                .MaxAsync(ji => (int?)ji.Id, cToken);
            if (dataTransferJobInfosId == null)
            {
                return false;
            }

            var dataTransferJobInfo = await _db.DataTransferJobInfos
                .Where(ji => ji.Id == dataTransferJobInfosId)
                .FirstOrDefaultAsync(cToken);

            // Check if transformations has changed
            if (checkTransformations)
            {
                var transformationsIds = await _db.DataSetTransformations
                    .Where(t => t.EtlTableId == etlTable.Id)
                    .Select(t => t.Id)
                    .ToListAsync(cToken);
                // SequenceEqual is order-sensitive, so the same ids in another order fail. A null
                // job or null Transformations list gives false because of the == true comparison.
                optionalChecksResult &= dataTransferJobInfo?.Transformations?
                    .SequenceEqual(transformationsIds) == true;
            }

            var parameters = await _db.EtlTableParameters
                .Where(x => x.EtlTableId == etlTable.Id)
                .ToListAsync(cToken);

            // Check if DataSet query changed
            if (optionalChecksResult && checkDataSetQueryChanged)
            {
                // The name match is ordinal and case-sensitive. With duplicate QueryString
                // parameters, the first one read wins.
                string? queryValue = parameters.Where(x => string.Equals(x.Name, "QueryString", StringComparison.Ordinal))
                                       .Select(x => x.Value)
                                       .FirstOrDefault();
                if (queryValue == null)
                {
                    // A requested query check with no query parameter throws instead of returning
                    // false.
                    throw new InvalidOperationException($"Query parameter must exist at {DataSourceCategory.Sql} type datasource.");
                }
                // Exact string equality between the job's stored query and the normalized current
                // query.
                optionalChecksResult &= dataTransferJobInfo?.DatasetQuery == QueryNormalizeHelper.NormalizeQuery(queryValue);
            }
            // With no checks enabled, a found job returns the caller's value unchanged.
            return optionalChecksResult;
        }
    }
}
