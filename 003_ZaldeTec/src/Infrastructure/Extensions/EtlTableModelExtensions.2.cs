/*
 * Links data sets to their data source and decides whether an ETL table may get a schedule. The
 * in-memory suitability test runs first, and only suitable tables trigger a data source lookup.
 * The decision then passes to the data source's own CheckSchedulePossibleAsync.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.SectionAccess;

namespace ZaldeTec.Infrastructure.Extensions;

public static class EtlTableModelExtensions
{
    public static async Task<DataSource> EnsureDatasourceLinkedAsync(this DataSet dataset, ZaldeTecDatabaseContext zaldeTecDbContext, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(zaldeTecDbContext);

        // The lookup runs even when dataset.DataSource is already set, and a missing row throws
        // KeyNotFoundException in that case too. The ??= then keeps an existing navigation and
        // fills only an empty one.
        var dataSource = await zaldeTecDbContext.DataSources.FindAsync(new object[] { dataset.DataSourceId }, cToken)
            ?? throw new KeyNotFoundException($"DataSource with id = '{dataset.DataSourceId}' not found.");
        return dataset.DataSource ??= dataSource;
    }

    public static async Task<bool> CheckSchedulePossibleAsync(this EtlTable etlTable, ZaldeTecDatabaseContext zaldeTecDbContext, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(zaldeTecDbContext);

        if (!etlTable.CheckSuitableForSettingSchedule())
            return false;

        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, throwOnNull: true);

        var dataSource = await zaldeTecDbContext.DataSources.FirstOrDefaultAsync(x => x.Id == dataSourceId, cToken) ?? throw new DataSourceNotFoundException();
        return await dataSource.CheckSchedulePossibleAsync(zaldeTecDbContext, cToken);
    }

    public static bool CheckSuitableForSettingSchedule(this EtlTable etlTable)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        // Data sets qualify unless they are direct or of Csv type. Section access tables qualify
        // only when they have a data source id, and every other table type is rejected.
        if (etlTable is DataSet dataset)
        {
            return !(dataset.IsDirect || etlTable.Type == Core.Enums.EtlTableType.Csv);
        }
        else if (etlTable is SectionAccessTable sectionAccess && sectionAccess.DataSourceId.HasValue)
        {
            return true;
        }

        return false;
    }
}
