/*
 * Loads a file-based ETL source into a PostgreSQL data warehouse table through a staging table,
 * all inside one transaction. StoreAsync reads the table's parameters to decide whether file_name
 * names a single file or a package (a value containing '*' or '#'), and takes the column layout
 * from the file source handler. It recreates the staging table from that layout, then streams each
 * file page by page into it with batched parameterized INSERTs. When all files are loaded, the old
 * final table is dropped, the staging table is renamed to replace it, and the transaction commits.
 * Any failure before the commit, including a file without records, leaves the transaction
 * uncommitted, so the previous final table stays in place.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
{
    public async Task StoreAsync(EtlTable etlTable, CancellationToken cToken)
    {
        await SyncFolderEtlTableFileNameParameterAsync(etlTable, cToken);
        
        var dwhConnectionString = GetDataWarehouseConnectionString();
        
        await CheckExistDataBaseAndHandleByStrategyAsync(dwhConnectionString, cToken);
        
        #region GetPackageQueryFieldData
        var isPackage = false;
        var etlTableParameters = await DatabaseContext.EtlTableParameters
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken);

        // First throws when there is no file_name parameter; a '*' or '#' in its value marks a
        // package of several files.
        isPackage = etlTableParameters.First(f => f.Name == "file_name").Value.Contains('*') 
                    || etlTableParameters.First(f => f.Name == "file_name").Value.Contains('#');
        
        Dictionary<string, QueryFieldData>? packageFieldDataDictionary = null;
        List<QueryFieldData>? packageFieldData = null;
        var fileType = etlTableParameters.GetValue<DataSourceType>("file_type");
        
        if (isPackage)
        {
            // For packages the dictionary is also kept, because each extracted page is later
            // mapped onto it by GetPackageQueryFieldData's sibling GetPackageQueryData.
            packageFieldDataDictionary = await DataHandlersService.GetFileDataSourceHandler(fileType).GetPackageQueryFieldData(etlTableParameters);
            packageFieldData = packageFieldDataDictionary.Values.ToList();
        }
        else
        {
            // For a single file the columns come from the data source's query result; if QueryData
            // is null, packageFieldData stays null and goes to GetTableColumnDescriptions as such.
            var queryResult = await ((IFileDataSource)DataHandlersService.GetDataSourceHandler(fileType)!).GetQueryResult(etlTableParameters!, null, null, cToken: cToken);
            if (queryResult.QueryData != null)
            {
                packageFieldData = queryResult.QueryData.FieldData;
            }
        }
        #endregion
        
        await CheckExistDataBaseAndHandleByStrategyAsync(dwhConnectionString, cToken);
        
        // CommandTimeout is in seconds, so each statement on this connection may run up to one
        // hour.
        var connectionStringBuilder = new NpgsqlConnectionStringBuilder(dwhConnectionString)
        {
            CommandTimeout = 3600
        };
        dwhConnectionString = connectionStringBuilder.ConnectionString;
        
        var quotedTempTableName = QuoteIdentifier(DwhTableNameHelper.GetTempTableName(etlTable));
        
        await using var conn = new NpgsqlConnection(dwhConnectionString);
        try
        {
            await conn.OpenAsync(cToken);
        
            // Every DDL statement and insert below runs in this transaction; PostgreSQL DDL is
            // transactional, so nothing becomes visible before the commit.
            await using var transaction = await conn.BeginTransactionAsync(cToken);

            var tempTableSchema = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);
            await CheckExistSchemaAndHandleByStrategyAsync(conn, transaction, tempTableSchema, cToken);
            tempTableSchema = QuoteIdentifier(tempTableSchema);
            // A staging table left from an earlier run is dropped so it is rebuilt with the
            // current column layout.
            var dropQuery = $"DROP TABLE IF EXISTS {tempTableSchema}.{quotedTempTableName}";
            await using (var cmd = new NpgsqlCommand(dropQuery, conn, transaction))
                await cmd.ExecuteNonQueryAsync(cToken);
                
            var tableColumnDescriptions = GetTableColumnDescriptions(packageFieldData);
            var createTempSchemaCommandString = $"CREATE TABLE IF NOT EXISTS {tempTableSchema}.{quotedTempTableName} ({string.Join(", ", tableColumnDescriptions)})";
            await using (var cmd = new NpgsqlCommand(createTempSchemaCommandString, conn, transaction))
                await cmd.ExecuteNonQueryAsync(cToken);

            var insertQuery = $"INSERT INTO {tempTableSchema}.{quotedTempTableName} VALUES ";

            var tempInsertedRecords = 0;
            
            // The single null entry stands for the one non-package file until its path is filled
            // in below.
            var filePaths = new string[] { null };
            var fileDataSource = DataHandlersService.GetFileDataSourceHandler(fileType);
            
            // Packages expand the file_name value into the paths of the matching files, loaded in
            // key order.
            if(isPackage)
                filePaths = fileDataSource.GetFilesInfoInPath(etlTableParameters.First(f => f.Name == "file_name").Value).Keys.ToArray();
            else
                filePaths[0] = fileDataSource.GetFilePath(etlTableParameters);
            
            var isFirstFile = true;
            var pageSize = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
            
            foreach (var filePath in filePaths)
            {
                List<string> columns = null;
                var actualPageSize = pageSize.LoadWindowSize.GetValue<int>();
                var pageNumber = 0;
                if(isPackage)
                    columns = await fileDataSource.GetNameColumnFromFile(etlTableParameters, filePath);
                
                var isFileWithoutRecords = true;
                
                var isBottom = true;
                do
                {
                    // Offsets grow by whole pages, e.g. a page size of 500 gives offsets 0, 500,
                    // 1000.
                    var offset = pageNumber * actualPageSize;
                    var queryResult =  await fileDataSource.ExtractDataBulk(etlTableParameters, offset, actualPageSize, filePath);


                    if (isPackage)
                        queryResult = fileDataSource.GetPackageQueryData(queryResult, packageFieldDataDictionary, columns, filePath, isFirstFile, isBottom);

                    // The count is taken before zero-byte cleanup, so the paging decision uses the
                    // rows as extracted.
                    tempInsertedRecords = queryResult.QueryResult.Count;
                    isFirstFile = false;
                    
                    queryResult = GetDeletedZeroByteQueryData(queryResult);
                    if (tempInsertedRecords > 0)
                    {
                        isFileWithoutRecords = false;
                        await using (var batch = new NpgsqlBatch(conn, transaction))
                        {
                            foreach (var row in queryResult.QueryResult.Values)
                            {
                                var batchCommand = new NpgsqlBatchCommand();
                                var placeholders = new List<string>();
                                foreach (var x in row)
                                {
                                    // Each row gets its own command; a null value becomes an empty
                                    // string, and the Unknown type leaves the parameter type for
                                    // the server to infer from the target column.
                                    batchCommand.Parameters.Add(new NpgsqlParameter
                                    {
                                        Value = x ?? string.Empty,
                                        NpgsqlDbType = NpgsqlDbType.Unknown
                                    });
                                    // Placeholders are numbered $1, $2 and so on within each row's
                                    // command, matching the parameter positions.
                                    placeholders.Add($"${batchCommand.Parameters.Count}");
                                }
                                batchCommand.CommandText = $"{insertQuery}({string.Join(", ", placeholders)})";
                                batch.BatchCommands.Add(batchCommand);
                            }
                            await batch.ExecuteNonQueryAsync(cToken);
                        }
                    }
                    
                    pageNumber++;
                    // A file's first page stops paging at one row less than a full page: with a
                    // page size of 1000, a first page of 999 rows continues and 998 stops; later
                    // pages stop below 1000.
                    if (tempInsertedRecords < (isBottom ? actualPageSize - 1 : actualPageSize))
                        break;

                    isBottom = false;
                } while (true);

                // A file whose pages all came back empty aborts the whole load, and the
                // uncommitted transaction discards the staging table.
                if (isFileWithoutRecords)
                    throw new FileHasNoRecordsException();

                columns = null;
            }

            // The final table is placed in the same schema as the staging table.
            var actualTableId = EtlHelper.GetDataSourceId(etlTable, true);
            var finalTableQuoted = QuoteIdentifier(DwhTableNameHelper.GetDwhTableName(actualTableId, etlTable.Id));
            // Sustitución atómica de tabla (DROP + RENAME en la misma transacción)
            var dropFinishTable = $"DROP TABLE IF EXISTS {tempTableSchema}.{finalTableQuoted}";
            await using (var cmd = new NpgsqlCommand(dropFinishTable, conn, transaction))
                await cmd.ExecuteNonQueryAsync(cToken);

            var finishTableSql = $"ALTER TABLE {tempTableSchema}.{quotedTempTableName} RENAME TO {finalTableQuoted}";
            await using (var cmd = new NpgsqlCommand(finishTableSql, conn, transaction))
                await cmd.ExecuteNonQueryAsync(cToken);

            // Only this commit makes the new table, and the removal of the old one, visible.
            await transaction.CommitAsync(cToken);
        }
        finally
        {
            await conn.CloseAsync();
        }

        // Tracked changes in DatabaseContext are saved only after the warehouse load has
        // committed.
        await DatabaseContext.SaveChangesAsync(cToken);
    }
}
