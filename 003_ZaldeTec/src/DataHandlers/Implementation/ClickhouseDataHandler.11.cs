/*
 * Loads an ETL database source's data into the ClickHouse warehouse through a staging table. The
 * method first asks for the source query's result to learn its columns and appends a RowIndex
 * column. It then recreates a temp table with the Log engine in the temp schema and streams rows
 * from the source handler into it with a ClickHouse bulk copy. Only after the copy completes is
 * the destination table dropped and the temp table renamed to its name. Any exception is logged
 * and rethrown unchanged.
 */
using AutoMapper;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ClickHouse.Client.Utility;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using ZALDETEC.Providers.ConnectionProviders.DataConnectionProviders;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Clickhouse.Keppers.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Messages;
using ZaldeTec.Extensions;
using ZaldeTec.Formulas.FormulasHelpers.VoidSql;
using ZaldeTec.Formulas.Services;
using ZaldeTec.Infrastructure.Services;
using ZaldeTec.Mapper.Managers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Options;
using ZaldeTec.Formulas;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Database.ConnectionFabrics;
using ZALDETEC.Providers.ConnectionProviders.DwhConnectionProviders;
using ZaldeTec.Core.SerializationTypes;
using ZALDETEC.Services;
using ZaldeTec.Enums;
using ZaldeTec.Core.Constants;
using ZaldeTec.Infrastructure;
using ZaldeTec.App.HubHelpers;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Infrastructure.Models;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Builders;
using ZALDETEC.Helpers.Files;
using ZALDETEC.Infrastructure.Helpers.Files;
using ZaldeTec.Infrastructure.Helpers.Files;
using ZALDETEC.ExternalUserImport.Services;
using ZaldeTec.Services.Utilities;
using ZaldeTec.Database.DTO.Api.Etl;
using ZaldeTec.Database.DTO.Api;
using ZaldeTec.Database.Entities.DataWarehouse;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Exceptions;
using System.Collections.Concurrent;
using QLicenseCore.Common.Contracts.Services;
using QLicenseCore.Common.Contracts.Services.License;
using ZALDETEC.Helpers;
using ZaldeTec.Constants;
using ZaldeTec.Services.SessionActionsInfo;
using ZaldeTec.Core.Enums;
using ZaldeTec.Context.ModelsForCaching;
using ZALDETEC.Clickhouse.Keppers.Interfaces;
using ZALDETEC.Clickhouse.Services;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        /// <summary>
        /// isPreliminaryLoad selects the temp and final table names. It also chooses between a
        /// windowed bulk read of LoadWindowSize rows and a plain streamed read of the whole result.
        /// </summary>
        public async Task LoadFromDatabaseSourceToTempTableAsync(EtlTable etlTable, QueryBuilder query, bool isPreliminaryLoad, CancellationToken cToken, string userName)
        {
            ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
            ArgumentNullException.ThrowIfNull(etlTable.DataSource);

            var etlDataSource = etlTable.DataSource;

            try
            {
                var dataSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(etlDataSource);
                var tempTableName = ZaldeTec.ETL.Helpers.DwhTableNameHelper.GetTempTableName(etlDataSource.Id, isPreliminaryLoad);
                var schema = await DwhSchemasProvider.GetTempTableSchemaName(cToken);

                // The DDL commands below run under this linked source, so cancelling cToken also
                // cancels them.
                var cancelationToken = CancellationTokenSource.CreateLinkedTokenSource(cToken);

                var connectionString = GetDataWarehouseConnectionString();

                List<QueryFieldData>? columns = null;

                QueryData result;

                // Only the FieldData of this result is used, as the column list for the new table.
                // Its rows are not written anywhere by this method.
                result = (await QueryDataService.GetEtlQueryResultAsync(etlTable, query.ToString(), 100, true, cToken)).QueryData;

                columns = new List<QueryFieldData>(result.FieldData);
                // RowIndex is appended after the source columns, so it is the last column both in
                // the CREATE TABLE statement and in the bulk copy's ColumnNames.
                columns?.Add(new QueryFieldData { ColumnName = "RowIndex", ColumnAlias = "RowIndex", FieldType = DataSetFieldType.Dimension, DataType = DataSetFieldDataType.Integer });

                // The one-hour timeout is applied to every connection string derived from this
                // builder, leaving room for long loads.
                var builder = new ClickHouseConnectionStringBuilder(connectionString)
                {
                    Timeout = TimeSpan.FromSeconds(3600)
                };

                connectionString = builder.ConnectionString;

                var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, default, default, cToken);

                try
                {
                    // This runs while the connection string has no Database set. Only afterwards
                    // is the connection pointed at the temp schema and opened.
                    await CheckExistDataBaseAndHandleByStrategyAsync(connection, cancelationToken);

                    var connectStr = new ClickHouseConnectionStringBuilder(connectionString)
                    {
                        Database = schema,
                        Timeout = TimeSpan.FromSeconds(3600)
                    }.ConnectionString;

                    connection.ConnectionString = connectStr;

                    await connection.OpenAsync(cToken);

                    // Dropping any leftover temp table first means the following CREATE TABLE IF
                    // NOT EXISTS always builds it with the current column set rather than keeping
                    // stale columns.
                    string dropQuery = @$"DROP TABLE IF EXISTS ""{tempTableName}""";
                    await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, dropQuery);

                    string sqlQuery = @$"CREATE TABLE IF NOT EXISTS ""{tempTableName}"" ";

                    // The columns are copied before use, and the same list drives both the table
                    // definition and the bulk copy's column order.
                    var tableColumns = columns!.Select(s => new QueryFieldData(s)).ToList();
                    var columnsDescription = GetTableColumnDescriptions(tableColumns);
                    sqlQuery += $"({string.Join(", ", columnsDescription)}) ENGINE = Log";

                    await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, sqlQuery);

                    // loadWindowSize serves as both the preliminary read window and the bulk copy
                    // BatchSize.
                    var settings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                    var loadWindowSize = settings.LoadWindowSize.GetValue<int>();

                    // The source handler rewrites the query before streaming. Both read paths
                    // below use this rewritten text, not the raw query.
                    string code = await dataSourceHandler.ModifyQueryForeStorableDotnetTypesAsync(etlDataSource, query.ToString(), cToken);

                    QueryResultStreaming qResult;
                    if (isPreliminaryLoad)
                    {
                        qResult = await dataSourceHandler.GetDataBulkStreamedAsync(etlDataSource, code, loadWindowSize, null, userName, cToken);
                    }
                    else
                    {
                        qResult = await dataSourceHandler.GetQueryResultStreamedAsync(etlDataSource, code, userName, cToken);
                    }

                    // The streamed rows pass through MapToStorableTypes and then
                    // GetOrderedQueryData before reaching the bulk copy. All three objects are
                    // disposed when this block exits.
                    using (qResult)
                    using (var qRes = GetOrderedQueryData(MapToStorableTypes(qResult)))
                    using (var bulk = new ClickHouseBulkCopy(connection)
                    {
                        DestinationTableName = $"{schema}.{tempTableName}",
                        BatchSize = loadWindowSize,
                        MaxDegreeOfParallelism = 1,
                        ColumnNames = tableColumns.Select(t => $"`{t.ColumnAlias}`").ToList()
                    })
                    {
                        var loggerFactory = LoggerFactory.CreateLogger<ClickhouseDataHandler>();
                        try
                        {
                            var stopWatch = Stopwatch.StartNew();

                            // InitAsync is awaited before WriteToServerAsync, so the bulk copy is
                            // initialised before any rows are written.
                            await bulk.InitAsync();
                            await bulk.WriteToServerAsync(qRes.RowsDataStreaming, cToken);

                            stopWatch.Stop();
                            loggerFactory.LogInformation("Loading information from datasource with id {DataSource} to DWH : {ms} ms.", etlDataSource.Id, stopWatch.ElapsedMilliseconds);
                        }
                        catch (ClickHouseBulkCopySerializationException ex)
                        {
                            ExternalExceptionsHelper.LogError(loggerFactory, ex);
                            // The inner message is appended when present. For example, "Bad value"
                            // with inner "Overflow" becomes "Bad value: Overflow".
                            throw new SqlLoadException(ex.Message + (ex.InnerException == null ? string.Empty : ": " + ex.InnerException.Message), ex);
                        }

                        // The final name depends on the same data source id and isPreliminaryLoad
                        // flag as the temp name. Preliminary and full loads therefore never
                        // overwrite each other's tables.
                        string realTableName = ZaldeTec.ETL.Helpers.DwhTableNameHelper.GetDwhTableName(etlDataSource.Id, isPreliminaryLoad);
                        var dropTableQuery = @$"DROP TABLE IF EXISTS ""{realTableName}""";

                        // Between this drop and the rename, the destination table does not exist.
                        // A failed copy above never reaches this point, so the previous table
                        // survives it.
                        await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, dropTableQuery);

                        var renameTableQuery = $@"RENAME TABLE ""{tempTableName}"" TO ""{realTableName}""";

                        await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, renameTableQuery);

                        await connection.CloseAsync();
                    }
                }
                finally
                {
                    // The connection is disposed even when table creation, the copy or the rename
                    // throws.
                    if (null != connection)
                    {
                        await connection.DisposeAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception after logging it, so callers see
                // the same exception type and stack trace.
                Logger.LogError(ex, "An error occured while loading database data into temp table");
                throw;
            }
        }
    }
}
