/*
 * Loads a dataset from a file or database source into a ClickHouse temp table, then puts that
 * table in place of the dataset's permanent table. LoadDataFromDataSourceAsync first reads the
 * source's field list and adds a RowIndex column. It then drops and recreates a Log-engine temp
 * table and fills it. DB2 and Oracle sources are filled by streaming bulk copy; file, network and
 * localized-file sources are filled by windowed INSERT statements. Every ClickHouse command shares
 * one connection and one linked cancellation source. EscapeClickhouseString prepares values for
 * the literal INSERT path.
 */
using ClickHouse.Client.ADO;

using ClickHouse.Client.Copy;

using Hangfire.Server;

using Hangfire.States;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using ZaldeTec.Clickhouse;
using ZaldeTec.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.Dtos;
using ZaldeTec.DataWarehouse;
using ZaldeTec.DataWarehouse.Constants;
using ZaldeTec.DataWarehouse.Extensions;
using ZaldeTec.DataWarehouse.Monitoring;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Base.Files;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Monitoring;
using ZaldeTec.Infrastructure.Services.DataHandler;
using ZaldeTec.Infrastructure.Services.FileHandler;
using ZaldeTec.Mappings;
using ZaldeTec.Models;
using ZaldeTec.Models.Dictionaries;
using ZaldeTec.Models.DWH;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ManageableUsers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services;

using System.Diagnostics;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <summary>
    /// Steps run in a fixed order: drop temp, create temp, load, drop target, rename temp to
    /// target. The target table is dropped only after loading succeeds, so a failed load leaves the
    /// previous permanent table in place.
    /// </summary>
    public override async Task LoadDataFromDataSourceAsync(EtlTable etlTable, DataSourceType dataSourceType, CancellationToken cToken = default)
    {
        string tempTableName = DwhTableNameHelper.GetTempTableName(etlTable, false);
        string tempTableSchemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);
        string dwhConnectionString = GetDataWarehouseConnectionString();

        List<QueryFieldData> fieldsData = null;

        List<EtlTableParameter> etlTableParameters = await DatabaseContext.EtlTableParameters.Where(x => x.EtlTableId == etlTable.Id).ToListAsync(cToken);

        // Only this result's field metadata is used here; rows are read again later by the branch
        // that matches the handler type.
        var queryResult = await ((IFileDataSource)DataHandlersService.GetDataSourceHandler(dataSourceType)).GetQueryResult(etlTableParameters, null, default, false, false, cToken);
        var queryData = queryResult.QueryData;

        int dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        if (queryData is not null)
        {
            // Copies each source field with Min and Max cleared.
            fieldsData = queryData.FieldData.Select(s => new QueryFieldData(s)
            {
                Min = null,
                Max = null
            }).ToList();
        }

        // The temp table gets one extra integer column at the end. In the file path, INSERT has no
        // column list, so each value tuple must match this column order.
        fieldsData?.Add(new QueryFieldData()
        {
            Min = null,
            Max = null,
            ColumnName = "RowIndex",
            ColumnAlias = "RowIndex",
            FieldType = Core.Enums.DataSetFieldType.Dimension,
            DataType = Core.Enums.DataSetFieldDataType.Integer,
        });

        CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        // Sets a one-hour timeout. The bulk copy below also uses this rewritten string, so it gets
        // the same timeout.
        ClickHouseConnectionStringBuilder builder = new(dwhConnectionString) { Timeout = TimeSpan.FromSeconds(3600) };
        dwhConnectionString = builder.ConnectionString;

        await using ClickHouseConnection clickhouseConnection = await ClickhouseConnectionFactory
            .GetConnectionAsync(dwhConnectionString, ClickhouseConnectionMod.NONE, default, cToken);

        await CheckExistDataBaseAndHandleByStrategyAsync(clickhouseConnection, linkedCTS);

        var tempBuilder = new ClickHouseConnectionStringBuilder(dwhConnectionString)
        {
            Database = tempTableSchemaName,
            Timeout = TimeSpan.FromSeconds(3600)
        };
        // Points the connection at the temp schema, so the unqualified table names in the DROP,
        // CREATE, INSERT and RENAME statements resolve there.
        clickhouseConnection.ConnectionString = tempBuilder.ConnectionString;
        await clickhouseConnection.OpenAsync(cToken);

        // Delete table
        string deleteSql = @$"DROP TABLE IF EXISTS ""{tempTableName}""";

        var deleteCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(clickhouseConnection, ClickhouseConnectionFactory, linkedCTS.Token);
        await InitAndExecuteCancellableCommandAsync(linkedCTS, deleteCommand, deleteSql);

        // Create table
        string createTableSql = @$"CREATE TABLE IF NOT EXISTS ""{tempTableName}"" ";
        var columns = GetTableColumnDescriptions(fieldsData);
        createTableSql += $"({string.Join(", ", columns)}) ENGINE = Log";

        var createTableCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(clickhouseConnection, ClickhouseConnectionFactory, linkedCTS.Token);
        await InitAndExecuteCancellableCommandAsync(linkedCTS, createTableCommand, createTableSql);

        // Load data
        string insertStatement = @$"INSERT INTO ""{tempTableName}"" VALUES ";
        IFileDataSource dataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);
        var paths = new string[] { dataSourceHandler.GetFilePath(etlTableParameters) };
        // Running row count shared across bulks and paths. It is passed to GetOrderedQueryData so
        // each bulk continues where the last one stopped: with a window of 1000, the second bulk
        // gets offset 1000.
        int offset = 0;
        AbstractFileHandler fileHandler = dataSourceHandler as AbstractFileHandler;
        var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<Core.SerializationTypes.LoadWindowSizeSettings>();

        if (fileHandler.Type == DataSourceType.DB2 || fileHandler.Type == DataSourceType.Oracle)
        {
            using var streaming = await dataSourceHandler.GetPackageQueryDataStreamedAsync(etlTableParameters, cToken);
            // A stream with no fields throws before any rows are read, which leaves the empty temp
            // table behind.
            using var queryDataTemp = streaming.FieldsData.Length == 0
                ? throw new FileHasNoRecordsException()
                : GetDeletedZeroByteQueryData(GetOrderedQueryData(streaming));

            using var filterDateFormattedQueryData = GetDateFormatingQueryData(queryDataTemp);
            ILogger logger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();

            try
            {
                var stopwatch = Stopwatch.StartNew();
                using ClickHouseBulkCopy bulkCopyInterface = new(dwhConnectionString)
                {
                    DestinationTableName = string.Concat(tempTableSchemaName, ".", tempTableName),
                    BatchSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>(),
                    ColumnNames = filterDateFormattedQueryData.FieldsData.Select(fd => $"`{fd.ColumnName}`").ToArray()
                };

                // InitAsync runs before WriteToServerAsync so the bulk copy is set up for the
                // destination table before rows are sent.
                await bulkCopyInterface.InitAsync();
                await bulkCopyInterface.WriteToServerAsync(filterDateFormattedQueryData.RowsDataStreaming, cToken);
                stopwatch.Stop();
                logger.LogInformation("Loading information from dataset with id {DataSet} to DWH : {ms} ms.",
                    etlTable.Id, stopwatch.ElapsedMilliseconds);
            }
            catch (ClickHouseBulkCopySerializationException ex)
            {
                ExternalExceptionsHelper.LogError(logger, ex);

                // Appends the inner message when there is one, so "A" with inner "B" becomes "A:
                // B".
                throw new SqlLoadException($"{ex.Message}{(ex.InnerException == null ? string.Empty : $": {ex.InnerException.Message}")}", ex);
            }
        }
        else if (fileHandler.Type is DataSourceType.File or DataSourceType.Network or DataSourceType.LocalizedFile)
        {
            // Set from the raw extracted rows, before zero-byte filtering, and checked only after
            // every path is processed.
            bool rowsEmpty = true;
            foreach (string path in paths)
            {
                int windowSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>();
                int lastBulkCount = 0;

                int bulkCounter = 0;

                // Repeats while a bulk fills the whole window. Example with a window of 1000 and
                // 2500 rows: bulks of 1000, 1000 and 500, then the loop stops. With exactly 2000
                // rows, a third call returns 0 and ends the loop.
                do
                {
                    // The skip value is bulkCounter * windowSize, so each call reads the next
                    // window of the same path.
                    QueryData queryResult1 = await dataSourceHandler.ExtractDataBulk(etlTableParameters,
                        bulkCounter * windowSize,
                        windowSize, path);
                    if (queryResult1.QueryResult.Any())
                    {
                        rowsEmpty = false;
                    }

                    queryResult1 = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResult1, offset));

                    lastBulkCount = queryResult1.QueryResult.Count;

                    if (lastBulkCount > 0)
                    {
                        // Builds one multi-row INSERT for the whole bulk. Each value is sent as an
                        // escaped, quoted string literal, and a null field is sent as the keyword
                        // null.
                        string insertOrSql = insertStatement +
                            string.Join(", ", queryResult1.QueryResult.Values.Select(v => string.Format("({0})",
                                string.Join(", ", v.Select(field => field is null ? "null" : @$"'{EscapeClickhouseString(field)}'")))));

                        var insertOrCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(clickhouseConnection, ClickhouseConnectionFactory, linkedCTS.Token);
                        await InitAndExecuteCancellableCommandAsync(linkedCTS, insertOrCommand, insertOrSql);
                    }
                    offset += lastBulkCount;
                    bulkCounter++;
                } while (lastBulkCount == windowSize);
            }

            if (rowsEmpty)
            {
                throw new FileHasNoRecordsException();
            }
        }
        else
        {
            throw new NotImplementedException($"Загрузка во временную таблицу для типа {fileHandler.Type} не реализовано.");
        }

        // Permanent table name. For data source 3 and dataset 17 it is datasource_3_dataset_17.
        string dsName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";
        string deleteTableSql = @$"DROP TABLE IF EXISTS ""{dsName}""";
        var deleteCommand2 = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(clickhouseConnection, ClickhouseConnectionFactory, linkedCTS.Token);
        await InitAndExecuteCancellableCommandAsync(linkedCTS, deleteCommand2, deleteTableSql);

        // Both names are unqualified, so the rename happens inside the temp schema the connection
        // points at.
        string renameTableSql = @$"RENAME TABLE ""{tempTableName}"" TO ""{dsName}""";
        var renameCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(clickhouseConnection, ClickhouseConnectionFactory, linkedCTS.Token);
        await InitAndExecuteCancellableCommandAsync(linkedCTS, renameCommand, renameTableSql);

        await clickhouseConnection.CloseAsync();
        // Persists any pending EF Core changes once the warehouse steps have finished.
        await DatabaseContext.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before quotes are not doubled again.
    /// For example, O'B\x becomes O\'B\\x.
    /// </summary>
    private static string EscapeClickhouseString(string value)
    {
        return value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Column titles as constants: database, table, name, type and is_nullable.
    /// </summary>
    private static class ShowColumnsQueryTitles
    {
        public const string DATABASE_TITLE = "database";
        public const string TABLE_TITLE = "table";
        public const string NAME_TITLE = "name";
        public const string TYPE_TITLE = "type";
        public const string IS_NULLABLE_TITLE = "is_nullable";
    }
}
