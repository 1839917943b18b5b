using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler
{
    /// <summary>
    /// Loads a section access table whose source is ClickHouse, which the warehouse reads with its own
    /// connection: the query runs on the warehouse and fills the temp table there (CREATE TABLE ... AS,
    /// with the RowIndex column the other loaders add), which then replaces the table in the temp
    /// tables schema, as the generic loader does. No row passes through the application.
    /// </summary>
    private async Task LoadClickhouseATableDataIntoTempTable(
        SectionAccessTable atable,
        QueryBuilder query,
        List<SectionAccessTableParameter> parameters,
        string? userName,
        CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(atable);
        ArgumentNullException.ThrowIfNull(query);

        var dataSourceId = EtlHelper.GetDataSourceId(atable, true);
        var schemaName = await DwhSchemasProvider.GetTempTableSchemaName(cToken);
        var tempTablePath = GetTableSchemaPath(schemaName, DwhTableNameHelper.GetTempTableName(dataSourceId, false));
        var tablePath = GetTableSchemaPath(schemaName, DwhTableNameHelper.GetDwhTableName(dataSourceId, false));

        await using var connection = GetDataWarehouseConnection();
        await CreateSchemaAsync(connection, schemaName, checkExistence: true);
        await connection.OpenAsync(cToken);

        await ExecuteNonQueryAsync(connection, $"DROP TABLE IF EXISTS {tempTablePath}", cToken);
        await ExecuteNonQueryAsync(connection,
            $"CREATE TABLE {tempTablePath} ENGINE = Log AS SELECT *, rowNumberInAllBlocks() AS RowIndex FROM ({query})", cToken);

        // The previous table is dropped only after the temp table is filled, so a failed load leaves it in place.
        await ExecuteNonQueryAsync(connection, $"DROP TABLE IF EXISTS {tablePath}", cToken);
        await ExecuteNonQueryAsync(connection, $"RENAME TABLE {tempTablePath} TO {tablePath}", cToken);
    }
}
