/*
 * Links an ETL table to its data source and decides whether a schedule can be set on it.
 * CheckSchedulePossibleAsync first applies the type-based check in
 * CheckSuitableForSettingSchedule. It then resolves the data source id through EtlHelper, loads
 * that source, and hands off to the data source's own schedule check. Both the table's shape and
 * its source's parameters must allow scheduling.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Infrastructure.Extensions;

public static class EtlTableModelExtensions
{
    public static async Task<DataSource> EnsureDatasourceLinkedAsync(
        this DataSet dataset,
        ZaldeTecDatabaseContext zaldeTecDbContext,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(zaldeTecDbContext);

        // FindAsync runs even when a source is already attached, so a missing row throws
        // KeyNotFoundException in either case.
        var contextDataSource = await zaldeTecDbContext.DataSources.FindAsync(new object[] { dataset.DataSourceId },
                                    cancellationToken: cToken)
                                ?? throw new KeyNotFoundException(
                                    $"DataSource with id = '{dataset.DataSourceId}' not found.");

        // An already attached source is kept and returned; the loaded one is stored only when the
        // navigation is null.
        return dataset.DataSource ??= contextDataSource;
    }

    public static async Task<bool> CheckSchedulePossibleAsync(
        this EtlTable etlTable,
        ZaldeTecDatabaseContext zaldeTecDbContext,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(zaldeTecDbContext);

        if (!CheckSuitableForSettingSchedule(etlTable))
        {
            return false;
        }

        var datasourceId = EtlHelper.GetDataSourceId(etlTable, true);

        // A missing source raises DataSourceNotFoundException rather than returning false.
        return await (await zaldeTecDbContext.DataSources
                          .FirstOrDefaultAsync(x => x.Id == datasourceId, cancellationToken: cToken) ??
                      throw new DataSourceNotFoundException())
            .CheckSchedulePossibleAsync(zaldeTecDbContext, cToken);
    }

    public static bool CheckSuitableForSettingSchedule(this EtlTable etlTable)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        // Direct data sets, plain (Dataset-type) data sets and section access tables with a data
        // source id qualify.
        if (etlTable is DataSet { IsDirect: true } or DataSet { Type: EtlTableType.Dataset } or SectionAccessTable { DataSourceId: not null })
        {
            return true;
        }

        return false;
    }
}
