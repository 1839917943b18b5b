/*
 * Decides whether an ETL table's data set counts as loaded. It finds the latest finished transfer
 * job for the table, then can compare that job's recorded transformation ids and data set query
 * with the table's current ones. The caller's optionalChecksResult is returned, ANDed with each
 * comparison that was requested.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers.Sql;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Etl;

public class DataSetLoadChecker :
    IDataSetLoadCheckable
{
    private readonly ZaldeTecDatabaseContext _db;

    public DataSetLoadChecker(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    public async Task<bool> CheckDataSetLoadedAsync(
        EtlTable etlTable,
        bool optionalChecksResult,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        CancellationToken cToken = default)
    {
        // The highest Id among finished runs counts as the latest load. The cast to int? makes
        // MaxAsync return null instead of throwing when no row matches.
        var dataTransferJobInfosId = await _db.DataTransferJobInfos
            .Where(
                ji => ji.EtlTableId == etlTable.Id
                      && ji.Status == DataTransferJobStatus.Finished)
            .MaxAsync(ji => (int?)ji.Id, cToken);

        // With no finished run the answer is false, whatever the caller passed in.
        if (dataTransferJobInfosId == null)
            return false;

        // If this lookup finds nothing, the null-conditional comparisons below yield false rather
        // than throwing.
        var jobInfo = await _db.DataTransferJobInfos
            .Where(ji => ji.Id == dataTransferJobInfosId)
            .FirstOrDefaultAsync(cToken);

        if (checkTransformations)
        {
            var transforms = await _db.DataSetTransformations
                .Where(t => t.EtlTableId == etlTable.Id)
                .Select(t => t.Id)
                .ToListAsync(cToken);

            // SequenceEqual checks count and order, so a job that recorded [3,5] against current
            // ids [5,3] fails. A null Transformations list also fails.
            optionalChecksResult = optionalChecksResult && jobInfo?.Transformations?.SequenceEqual(transforms) ==
                true;
        }

        var parameters = await _db.EtlTableParameters
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken);

        // This is skipped once the result is already false, so a missing QueryString parameter
        // only throws when the comparison would matter.
        if (optionalChecksResult && checkDataSetQueryChanged)
        {
            var datasetQuery = parameters
                .Where(x => string.Equals(x.Name, "QueryString", StringComparison.Ordinal))
                .Select(x => x.Value)
                .FirstOrDefault();

            if (datasetQuery == null)
                throw new InvalidOperationException(
                    $"Query parameter must exist at {DataSourceCategory.DB} type datasource.");

            // The stored query is compared with the normalized current query.
            optionalChecksResult = optionalChecksResult &&
                                   jobInfo?.DatasetQuery ==
                                   QueryNormalizeHelper.NormalizeQuery(datasetQuery);
        }

        // With both flags false, the caller's value comes back unchanged once any finished job
        // exists.
        return optionalChecksResult;
    }
}
