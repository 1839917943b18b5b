/*
 * Implements the ClickHouse side of the data warehouse handler. It loads file data into temp
 * tables, routes database loads by source type, builds ClickHouse query text for tables, databases
 * and inserts, maps server error codes, and opens streaming readers. For a folder load,
 * LoadFolderDataIntoTempTableAsync reads the ETL table parameters and, when the file name has a
 * mask, checks the temp table through CheckFolderTempTableExistAsync and CheckTableExistsAsync. It
 * then compares the folder's current files with the stored FilesInfo list, loads only what changed
 * and saves the new list through the shared DatabaseContext. Streaming results keep their reader,
 * command and connection attached, so disposing the result releases them.
 */
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Infrastructure.Extensions;
using ClickHouse.Client.ADO;
using ZaldeTec.Clickhouse;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Data.Common;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Database.Entities;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.DataHandlers.Implementation;
using QDataSource = ZaldeTec.Database.Entities.DataSource;
using QSectionAccessTable = ZaldeTec.Database.Entities.SectionAccess.SectionAccessTable;
using TSqlTable = ZaldeTec.Database.Entities.SectionAccess.SectionAccessTable;
using DataSet = ZaldeTec.Database.Entities.DataSet;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers.Files;
using ZaldeTec.SerializationTypes.Enums;
using System.Data;
using System.Runtime.InteropServices;
using System.Text.Json;
using ClickHouse.Client;
using System.Globalization;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// Реализация <see cref="IDataWarehouseHandler"/> для работы с ClickHouse.
/// </summary>
public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <inheritdoc/>
    public async Task LoadFolderDataIntoTempTableAsync(
        EtlTable etlTable,
        CancellationToken cToken = new())
    {
        // Runs before the parameters are queried, so the list read next is taken only after this
        // step has finished.
        await SyncFolderEtlTableFileNameParameterAsync(etlTable, cToken);

        // Loads every parameter of this ETL table into a local list. Later steps both read this
        // list and remove or update entries in it, so it must stay in step with the database rows.
        var parameters = await DatabaseContext.EtlTableParameters
                                              .Where(x => x.EtlTableId == etlTable.Id)
                                              .ToListAsync(cToken);

        // The file_type parameter chooses the file data source handler that later lists the folder
        // contents and is passed on to the load.
        var dataSourceType = parameters.GetValue<DataSourceType>("file_type");
        var fileDataSource = DataHandlersService.GetFileDataSourceHandler(dataSourceType);

        // The file_name parameter holds either a single file path or a path with a mask.
        var fileName = parameters.GetValue("file_name");

        // A masked name means a set of files that is tracked through FilesInfo. Any other name
        // goes straight to the single-file load further down.
        if (FileDataSourceHelper.ContainsMask(fileName))
        {
            // If the temp table for this data set is gone, the stored file list no longer
            // describes what is loaded, so it is dropped to force a full reload.
            var tableExists = await CheckFolderTempTableExistAsync(etlTable, cToken);
            if (!tableExists)
            {
                // если старый набор данных, то перезагрузить все данные из последней загрузки, обновив список файлов в book_name
                var filesInfoParameter = parameters.FirstOrDefault(x => x.Name == "FilesInfo");
                // The FilesInfo row is deleted in the database at once and also removed from the
                // local list. This way GetModifyFilesInPath compares against no stored list, and
                // the update branch below is not taken for a row that no longer exists.
                if (null != filesInfoParameter)
                {
                    await DeleteFilesInfoParameterAsync(etlTable, cToken);
                    parameters.Remove(filesInfoParameter);
                }
            }

            // Header hashing only applies to data sets. Section access tables skip this block.
            if (etlTable is DataSet dataset)
            {
                // file_type is read again from DataSetParameters here. Enum.Parse throws if the
                // stored value is not a DataSourceType name.
                var fileTypeParameter = await DatabaseContext.DataSetParameters
                    .FirstOrDefaultAsync(f => f.EtlTableId == dataset.Id && f.Name == "file_type", cToken);

                var isHashedTitlesParameter = await DatabaseContext.DataSetParameters
                    .FirstOrDefaultAsync(
                        f => f.EtlTableId == etlTable.Id && string.Equals(f.Name, "is_hashed_titles"),
                        cToken);

                // Для QVD создаём хэшированные имена колонок
                var isQvd = null != fileTypeParameter &&
                            Enum.Parse<DataSourceType>(fileTypeParameter.Value) == DataSourceType.QVD;

                // True when a header transformation exists or is_hashed_titles is already set.
                // Either one means the column names were already dealt with, so hashing is not
                // repeated.
                var hasHeaderTransformation = await DatabaseContext.DataSetTransformations.AnyAsync(
                    trans => trans.EtlTableId == etlTable.Id && trans.TransformType == DataSetTransformationType.header.ToString(),
                    cToken)
                   || isHashedTitlesParameter != null;

                // Only a QVD data set with neither marker gets hashed column names written into
                // its first row. After that, the is_hashed_titles marker is added to the data
                // set's parameters.
                if (isQvd && !hasHeaderTransformation)
                {
                    await HashAndAddColumnNamesToFirstRowAsync(etlTable, cToken);
                    // Добавляем параметр is_hashed_titles для QVD-файлов
                    DataSetHelper.TryAddHashedTitlesParameter(dataset.Parameters);
                }
            }

            // Takes a snapshot of the files that currently match the path. GetModifyFilesInPath
            // compares it with the stored FilesInfo parameter to split changes into modified,
            // added and deleted files.
            var filesInfo = fileDataSource.GetFilesInfoInPath(fileName);
            var modifyFilesList = FileDataSourceHelper.GetModifyFilesInPath(parameters, filesInfo);
            // Loads only when some list has entries or this is a first load. Null lists count as
            // empty because of the null-conditional Count. With no change, nothing is loaded or
            // rewritten, but SaveChangesAsync still runs.
            if (modifyFilesList.ModifyFiles?.Count > 0 ||
                modifyFilesList.AddFiles?.Count > 0 ||
                modifyFilesList.DeleteFiles?.Count > 0 ||
                modifyFilesList.FirstLoad
               )
            {
                // After the changed files are loaded, the whole current snapshot is stored as JSON
                // under FilesInfo, so the next run compares against it.
                await PackageLoadFilesAsync(modifyFilesList, etlTable, dataSourceType, cToken);
                var json = JsonSerializer.Serialize(filesInfo);
                if (parameters.FirstOrDefault(f => f.Name == "FilesInfo") == null)
                {
                    // The factory picks the parameter entity type that matches the concrete ETL
                    // table type. The new row is only tracked here and is written by
                    // SaveChangesAsync at the end.
                    var factoryParameter = EtlHelper.GetEtlTableParameterFactory(etlTable);
                    var param = factoryParameter.Create(etlTable.Id, "FilesInfo", json);
                    DatabaseContext.Add(param);
                }
                else
                {
                    // Updates the local list entry and the FilesInfo row queried from
                    // EtlTableParameters. The tracked change is written by the SaveChangesAsync
                    // call at the end.
                    parameters.First(x => x.Name == "FilesInfo").Value = json;
                    DatabaseContext.EtlTableParameters.First(x => x.EtlTableId == etlTable.Id &&
                                                                  x.Name == "FilesInfo").Value = json;
                }
            }
        }
        else
        {
            // A name without a mask loads one file. No FilesInfo bookkeeping is done.
            await SingleLoadFileAsync(etlTable, dataSourceType, cToken);
        }

        // Writes the tracked changes made above, such as a new or updated FilesInfo row. The
        // FilesInfo deletion was already run directly by ExecuteDeleteAsync.
        await DatabaseContext.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// При обновлении существующего набора данных при необходимости удаляется ETL параметр
    /// c информацией о списке файлов в книге для того, чтобы ETL-процесс при этом перегрузил файл с нуля.
    /// Это нужно, например, когда ETL-скрипт применен к файлу excel, но один из листов не был заполнен.
    /// В такой ситуации при обновлении дата-сет не переформируется до тех пор, пока информация о файлах не будет обновлена.
    /// </summary>
    private async Task DeleteFilesInfoParameterAsync(EtlTable etlTable, CancellationToken cToken = default)
    {
        // Each ETL table type keeps its parameters in its own set. ExecuteDeleteAsync sends the
        // delete straight to the database, bypassing the change tracker, so it does not wait for
        // SaveChangesAsync.
        switch (etlTable)
        {
            case DataSet:
                await DatabaseContext.DataSetParameters
                    .Where(x => x.EtlTableId == etlTable.Id && x.Name == "FilesInfo")
                    .ExecuteDeleteAsync(cToken);
                break;
            case QSectionAccessTable:
                await DatabaseContext.SectionAccessTableParameters
                    .Where(x => x.EtlTableId == etlTable.Id && x.Name == "FilesInfo")
                    .ExecuteDeleteAsync(cToken);
                break;
            default:
                // Any ETL table type other than DataSet or the section access table is rejected.
                throw new NotSupportedException($"{nameof(EtlTableParameter)} is not implemented for class {etlTable.GetType()}");
        }
    }

    /// <summary>
    /// Проверяет существование темповой таблицы с данными дата-сета
    /// </summary>
    private async Task<bool> CheckFolderTempTableExistAsync(EtlTable etlTable, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        // The name combines the data source id and the ETL table id. For example, data source 5
        // and data set 12 give datasource_5_dataset_12 inside the folder temp schema.
        var schemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);
        var datasourceId = EtlHelper.GetDataSourceId(etlTable, true);
        var tableName = $"datasource_{datasourceId}_dataset_{etlTable.Id}";

        var tableExists = await CheckTableExistsAsync(schemaName, tableName, cToken);
        return tableExists;
    }

    /// <summary>
    /// Проверяет, существует ли темповая таблица с данными файлового источника
    /// </summary>
    private Task<bool> CheckFileTempTableExistsAsync(string databaseName, int datasourceId, CancellationToken cToken = default)
    {
        // An empty database name or a default data source id is rejected before any query is
        // built.
        ArgumentException.ThrowIfNullOrEmpty(databaseName);
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(
            datasourceId, IdentifierType.Datasource, nameof(datasourceId), nameof(CheckFileTempTableExistsAsync));

        // The table name comes from the data source id alone, so it refers to the per-source temp
        // table rather than a per-data-set one.
        var tableName = NamingHelper.GetFileDatasourceTempTableName(datasourceId);
        return CheckTableExistsAsync(databaseName, tableName, cToken);
    }

    /// <summary>
    /// Проверяет существование таблицы
    /// </summary>
    private async Task<bool> CheckTableExistsAsync(string schemaName, string tableName, CancellationToken cToken = default)
    {
        // This check uses its own connection string with a one-hour timeout instead of the
        // warehouse default.
        var dataWarehouseConnectionString = GetDataWarehouseConnectionString();
        var builder = new ClickHouseConnectionStringBuilder(dataWarehouseConnectionString);
        builder.Timeout = TimeSpan.FromHours(1);

        // A linked source lets the cancellable command be cancelled through the caller's token and
        // through the source handed to the execute call.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        dataWarehouseConnectionString = builder.ConnectionString;
        await using var checkTableConnection = new ClickHouseConnection(dataWarehouseConnectionString);
        await checkTableConnection.OpenAsync(cToken);

        // Looks up the table in ClickHouse's system.tables. {schemaName:String} and
        // {tableName:String} are ClickHouse query parameters, with the doubled braces producing
        // literal braces in the interpolated string. The names are sent as parameter values and
        // are not spliced into the SQL.
        var query =
            $"{SQLKeyword.SELECT} * " +
            $"{SQLKeyword.FROM} {QuoteIdentifier("system")}.{QuoteIdentifier("tables")} " +
            $"{SQLKeyword.WHERE} {ExpressionBuilder.Field("database")} = {{schemaName:String}} " +
            $"{SQLKeyword.AND} {ExpressionBuilder.Field("name")} = {{tableName:String}}";

        var checkTableCommand = checkTableConnection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token);
        checkTableCommand.CommandText = query;

        var schemaNameParameter = checkTableCommand.CreateParameter();
        schemaNameParameter.ParameterName = "schemaName";
        schemaNameParameter.Value = schemaName;
        checkTableCommand.Parameters.Add(schemaNameParameter);

        var tableNameParameter = checkTableCommand.CreateParameter();
        tableNameParameter.ParameterName = "tableName";
        tableNameParameter.Value = tableName;
        checkTableCommand.Parameters.Add(tableNameParameter);

        // Any non-null scalar is taken as a matching row in system.tables, so the table exists.
        var tableNameObj = await checkTableCommand.ExecuteCancellableScalarAsync(linkedCts);
        var result = tableNameObj != null;

        // Closed explicitly. The await using declaration also disposes the connection when the
        // method leaves.
        await checkTableConnection.CloseAsync();
        return result;
    }

    /// <summary>
    /// Section access tables pick a path by their source_type parameter. Types supported by the
    /// SqlKata helper use the generic save path, ClickHouse-supported types use the dedicated
    /// ClickHouse load, and any other type throws. The SqlKata list is checked first, so a type in
    /// both lists takes the generic path. All other ETL tables always use the generic path.
    /// </summary>
    public override async Task LoadDatabaseDataIntoTempTable(
        EtlTable etlTable,
        QueryBuilder query,
        bool isPreliminaryLoad,
        string? userName = null,
        CancellationToken cToken = default)
    {
        if (etlTable is QSectionAccessTable atable)
        {
            var parameters = await DatabaseContext.SectionAccessTableParameters
                                                  .Where(x => x.EtlTableId == atable.Id)
                                                  .ToListAsync(cToken);

            var dataSourceType = parameters.GetValue<DataSourceType>("source_type");
            if (SqlKataDataSourceHelper.SupportedDataSourceTypes.Contains(dataSourceType))
            {
                await SaveDataFromDataSourceAsync(etlTable, query, userName, isPreliminaryLoad, cToken);
                return;
            }
            if (ClickhouseDataSourceHelper.SupportedDataSourceTypes.Contains(dataSourceType))
            {
                await LoadClickhouseATableDataIntoTempTable(atable, query, parameters, userName, cToken);
                return;
            }

            throw new NotSupportedException(
                $"{nameof(ClickhouseDataHandler)}:{nameof(LoadDatabaseDataIntoTempTable)} is not implemented for source type {dataSourceType}");
        }

        await SaveDataFromDataSourceAsync(etlTable, query, userName, isPreliminaryLoad, cToken);
    }

    public override async Task<QueryBuilder> GetTempTableQuery(
        int dataSourceId, int? dataSetId, bool orderBy = false, bool isPreliminary = false,
        CancellationToken cToken = default)
    {
        // Without a data set id, the query reads the data source temp table. With one, it reads
        // the folder temp table for that data set. isPreliminary is passed on to the table name
        // helper in both cases.
        string schemaName;
        string tableName;
        if (dataSetId == null)
        {
            schemaName = await DwhSchemasProvider.GetTempTableSchemaNameByAsync(dataSourceId, cToken);
            tableName = DwhTableNameHelper.GetDwhTableName(dataSourceId, isPreliminary);
        }
        else
        {
            schemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(dataSetId.Value, cToken);
            tableName = DwhTableNameHelper.GetDwhTableName(dataSourceId, dataSetId.Value, isPreliminary);
        }
        // With orderBy, the RowIndex column is used for ordering and left out of the selected
        // columns, so the table must have that column. Without orderBy, every column is returned
        // unordered.
        var query = new QueryBuilder(this)
        {
            SelectPart = orderBy ? "* EXCEPT(RowIndex)" : "*",
            FromPart = QuoteIdentifier(schemaName) + "." + QuoteIdentifier(tableName),
            OrderByPart = orderBy ? "RowIndex" : null
        };
        return query;
    }

    /// <summary>
    /// Queries built by the handler itself (any non-default mode) get a plain select-from text.
    /// Only the default mode goes through the base class version.
    /// </summary>
    protected override string GetInnerQuerySelectPart(string selectPart, string fromPart, QueryConstructionMode constructionMode)
    {
        // Если запрос сгенерирован хэндлером, то не нужно добавлять ключевое слово после внутреннего SELECT-запроса
        if (constructionMode != default)
        {
            return $"{selectPart} {SQLKeyword.FROM} {fromPart}";
        }

        return base.GetInnerQuerySelectPart(selectPart, fromPart, constructionMode);
    }

    /// <summary>
    /// Создает поле с нумерацией строк
    /// </summary>
    private static QueryFieldData CreateRowIndexFieldData()
    {
        // Describes the numeric RowIndex column that GetOrderedQueryData appends to each row and
        // that GetTempTableQuery orders by.
        return new QueryFieldData
        {
            ColumnName = "RowIndex",
            ColumnAlias = "RowIndex",
            FieldType = DataSetFieldType.Function,
            DataType = DataSetFieldDataType.Numeric
        };
    }

    /// <summary>
    /// Returns a copy with one more column, leaving the input unchanged. The rows dictionary is
    /// copied, RowIndex is added as the last field, and each row gets a string index counting up
    /// from rowIndex in the order the dictionary lists its keys. For example, rowIndex 100 and
    /// three rows give 100, 101 and 102.
    /// </summary>
    private QueryData GetOrderedQueryData(QueryData queryData, long rowIndex)
    {
        QueryData numberedResult = new QueryData
                                   {
                                       QueryResult = new Dictionary<int, string[]>(queryData.QueryResult)
                                   };

        var currentFieldData = queryData.FieldData;
        var newFieldDataCount = (1 + currentFieldData.Count);
        numberedResult.FieldData = new List<QueryFieldData>(newFieldDataCount);

        // SetCount sets the new list's length to field count plus one without adding items. This
        // lets the span below be filled directly: first the existing fields, then the RowIndex
        // entry in the last slot.
        CollectionsMarshal.SetCount(numberedResult.FieldData, newFieldDataCount);
        var numberedFieldDataSpan = CollectionsMarshal.AsSpan(numberedResult.FieldData);
        var destIndex = 0;

        var currentSpan = CollectionsMarshal.AsSpan(currentFieldData);
        currentSpan.CopyTo(numberedFieldDataSpan.Slice(destIndex, currentSpan.Length));
        destIndex += currentSpan.Length;

        numberedFieldDataSpan[destIndex] = CreateRowIndexFieldData();
        destIndex++;

        foreach (var key in numberedResult.QueryResult.Keys)
        {
            // Each row array is rebuilt one element longer with the index as its last value, so
            // the values stay aligned with the extended FieldData.
            var list = numberedResult.QueryResult[key].ToList();
            list.Add(rowIndex.ToString());

            numberedResult.QueryResult[key] = list.ToArray();
            rowIndex++;
        }

        return numberedResult;
    }

    private static QueryResultStreaming GetOrderedQueryData(QueryResultStreaming streamingResult)
    {
        ArgumentNullException.ThrowIfNull(streamingResult);

        // Ordering of streaming results is delegated to the result type, keyed on the RowIndex
        // column.
        return streamingResult.CreateOrdered("RowIndex");
    }

    /// <summary>
    /// Производит форматирование DateTime в строку по формату dd/MM/yyyy HH:mm:ss
    /// Делается для того, что избежать излишнего преобразования дат в сообщения
    /// </summary>
    private static QueryResultStreaming GetDateFormatingQueryData(QueryResultStreaming streamingResult)
    {
        if (streamingResult == null)
        {
            throw new System.ArgumentNullException(nameof(streamingResult));
        }

        // The projection is lazy: dates are converted only as rows are enumerated. Row arrays are
        // changed in place, and only DateTime values are replaced, formatted with the invariant
        // culture. Nulls and other types pass through unchanged.
        var result = new QueryResultStreaming(streamingResult.FieldsData,
                     streamingResult.RowsDataStreaming.Select(row =>
                       {
                           for (var index = 0; index < row.Length; index++)
                           {
                               if (row[index] != null)
                               {
                                   if (row[index] is DateTime asDateTime)
                                   {
                                       row[index] = asDateTime.ToString(
                                           "dd/MM/yyyy HH:mm:ss",
                                           System.Globalization.CultureInfo.InvariantCulture);
                                   }
                               }
                           }

                           return row;
                       }));

        // The original result's disposables are attached to the new one, so disposing the returned
        // result releases the underlying reader.
        result.AttachDisposables(streamingResult);
        return result;
    }

    protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string? connectionString)
    {
        // A null string gives an empty builder. Any other string is parsed into a ClickHouse
        // builder.
        return connectionString is null ? new ClickHouseConnectionStringBuilder() : new ClickHouseConnectionStringBuilder(connectionString);
    }

    protected override DbConnection CreateConnection(string? connectionString)
    {
        // A null string returns a new, unconfigured connection. Only a real string goes through
        // the connection factory, whose async call is waited on synchronously.
        if (connectionString is null)
        {
            return new ClickHouseConnection();
        }

        var connection = ClickhouseConnectionFactory.GetConnectionAsync(connectionString)
                                                               .GetSynchronousResult();

        return connection;
    }

    protected override DbConnection GetDataWarehouseConnection()
    {
        return CreateConnection(GetDataWarehouseConnectionString());
    }

    protected override string GetDuplicateTableWithoutDataQuery(string source, string target, bool checkExistence, string? engine)
    {
        // The result has the form CREATE TABLE [IF NOT EXISTS] target AS source [ENGINE = engine].
        // The engine clause is left out when engine is null or empty, so the new table takes the
        // source's structure.
        var checkExistenceString = checkExistence ? " IF NOT EXISTS" : string.Empty;
        var engineString = string.IsNullOrEmpty(engine) ? string.Empty : " ENGINE = " + engine;
        var query = $"{SQLKeyword.CREATE} {SQLKeyword.TABLE}{checkExistenceString} {QuoteIdentifier(target)} {SQLKeyword.AS} {QuoteIdentifier(source)}{engineString}";
        return query;
    }

    protected override string GetCreateTableQuery(string tableName, List<QueryFieldData> fieldData, bool checkExistence, string engine)
    {
        // The tableName variable is reused to hold the CREATE TABLE prefix with the quoted name.
        tableName = $"{SQLKeyword.CREATE} {SQLKeyword.TABLE}{(checkExistence ? " IF NOT EXISTS" : string.Empty)} {QuoteIdentifier(tableName)}";

        // Min and Max are cleared on copies, so the column descriptions are built without them.
        // The caller's field list is not changed.
        var fieldDataNoMinMax = fieldData
            .Select(data => new QueryFieldData(data)
            {
                Min = null,
                Max = null
            })
            .ToList();

        var columnDescriptions = GetTableColumnDescriptions(fieldDataNoMinMax);

        // Adds an Int64 column with a fresh random name, id followed by 32 hex digits with the
        // dashes removed. It becomes the ORDER BY key, and each call produces a different name.
        string rowNumberField = "id_" + Guid.NewGuid().ToString().Replace("-", "");
        columnDescriptions.Add($"{ExpressionBuilder.Field(rowNumberField)} Int64");

        return
            $"{tableName}({string.Join(", ", columnDescriptions)}) {SQLKeyword.ENGINE} = {engine} {SQLKeyword.ORDER_BY} {ExpressionBuilder.Field(rowNumberField)}";
    }

    protected override string GetRenameTableQuery(string oldName, string newName, string? schema = null)
    {
        // Only the old name is qualified with the schema. The new name is used unqualified.
        oldName = schema != null ? QuoteIdentifier(schema) + "." + QuoteIdentifier(oldName) : QuoteIdentifier(oldName);
        return $"{SQLKeyword.RENAME} {SQLKeyword.TABLE} {oldName} {SQLKeyword.TO} {QuoteIdentifier(newName)}";
    }

    protected override List<string> GetInsertedValueTupleStrings(QueryData queryData)
    {
        // Each row becomes a tuple of its prepared values plus a 1-based row number at the end.
        // Two rows give tuples ending in 1 and 2, which by position fill the extra Int64 column
        // that GetCreateTableQuery puts last.
        return queryData.QueryResult.Values
            .Select((s, i) => (string)
                             $"({string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryData.FieldData, s))}, {i + 1})")
            .ToList();
    }

    protected override Task CreateDatabaseAsync(DbConnection connection, string databaseName, bool checkExistence)
    {
        // Runs CREATE DATABASE, adding IF NOT EXISTS when checkExistence is set.
        return ExecuteNonQueryAsync(connection,
            $"{SQLKeyword.CREATE} {SQLKeyword.DATABASE}{(checkExistence ? " IF NOT EXISTS" : string.Empty)} {QuoteIdentifier(databaseName)}");
    }

    /// <summary>
    /// Обновить connection string присвоением имени базы данных, таймаута и нового sessionId
    /// </summary>
    protected override string GetUpdatedConnectionString(string connectionString, string databaseName, int timeout)
    {
        // обновление параметров строки подключения
        var builder = CreateConnectionStringBuilder(connectionString);

        // Timeout is written as a TimeSpan string. For example, 90 seconds becomes 00:01:30.
        builder["Database"] = databaseName;
        builder["Timeout"] = TimeSpan.FromSeconds(timeout).ToString();
        // Для многопоточных запросов нужно присвоить уникальный sessionId
        builder["SessionId"] = Guid.NewGuid().ToString();

        return builder.ConnectionString;
    }

    protected override Task CreateSchemaAsync(DbConnection connection, string schemaName, bool checkExistence)
    {
        // Schemas here map to ClickHouse databases, so creating a schema creates a database of
        // that name.
        return CreateDatabaseAsync(connection, schemaName, checkExistence);
    }

    protected override ExceptionType GetExceptionType(System.Exception ex)
    {
        if (ex is ClickHouseServerException serverException)
        {
            // The server error code is cast to the ClickHouse error enum. Codes not listed, and
            // exceptions that are not ClickHouse server errors, both give ExceptionType.None.
            ClickhouseErrorCodes ec = (ClickhouseErrorCodes)serverException.ErrorCode;
            switch (ec)
            {
                case ClickhouseErrorCodes.UnknownDatabase:
                    return ExceptionType.UnknownDatabase;
                case ClickhouseErrorCodes.UnknownTable:
                    return ExceptionType.UnknownTable;
                case ClickhouseErrorCodes.NoCommonType:
                    return ExceptionType.NoCommonType;
                case ClickhouseErrorCodes.TypeMismatch:
                    return ExceptionType.TypeMismatch;
            }
        }

        return ExceptionType.None;
    }

    public override string GetDateTimeToStringRepresentation(DataSetFieldDataType dataType, string columnAlias)
    {
        var expressionBuilder = new ClickHouseExpressionBuilder();
        Expr columnAliasExpr = expressionBuilder.Field(columnAlias);

        // The format pattern comes from the culture service per data type, for the ClickHouse
        // source type. Any type other than Date, DateTime or Time throws.
        string format = dataType switch
        {
            DataSetFieldDataType.Date => CultureService.GetDatePattern(DataSourceType.Clickhouse),
            DataSetFieldDataType.DateTime => CultureService.GetDateTimePattern(DataSourceType.Clickhouse),
            DataSetFieldDataType.Time => CultureService.GetTimePattern(DataSourceType.Clickhouse),
            _ => throw new NotSupportedException($"Data type '{dataType}' is not supported for datetime casting")
        };

        string str = expressionBuilder.DateToStringFormated(columnAliasExpr, format).Expression;
        return str;
    }

    /// <inheritdoc/>
    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(
        QDataSource dataSource,
        string readingQuery,
        string? userName = null,
        CancellationToken cToken = new())
    {
        // Kerberos is used only when the data source's authentication type resolves to Kerberos.
        // The connection string is built from the data source's own parameters.
        var dataSourceServicesDto = new DataSourceExternalServicesOptionsDto(dataSource, ProcessType.Background);
        bool kerberosFlow =
            await DataSourceAuthenticationTypeExtractor
                .GetAuthenticationType(dataSourceServicesDto, cToken) == ExternalServiceAuthenticationType.Kerberos;

        var dataSourceConnectionString = GetConnectionStringFromParameters(dataSource.Parameters);

        return await GetQueryResultStreamedInternalAsync(
            dataSourceConnectionString,
            readingQuery,
            kerberosFlow: kerberosFlow,
            userName: userName,
            cToken: cToken);
    }

    /// <summary>
    /// Внутренний метод для получения результата запроса стриминговым методом.
    /// Вызывается в блоках кода, которые могут использовать уже созданную строку подключения.
    /// </summary>
    /// <param name="dataSourceConnectionString">Строка подключения к источнику данных.</param>
    /// <param name="readingQuery">Запрос для чтения данных.</param>
    /// <param name="timeOut">Таймаут подключения.</param>
    /// <param name="kerberosFlow">Если истина, то к БД подключаемся через Kerberos</param>
    /// <param name="userName">Имя пользователя</param>
    /// <param name="cToken">Токен отмены операции.</param>
    private async Task<QueryResultStreaming> GetQueryResultStreamedInternalAsync(
        string dataSourceConnectionString,
        string readingQuery,
        TimeSpan? timeOut = null,
        bool kerberosFlow = false,
        string? userName = null,
        CancellationToken cToken = new())
    {
        // The connection mode only decides between Kerberos and default authentication. timeOut is
        // passed to the factory as given, including null.
        var connectionMod = kerberosFlow ? ClickhouseConnectionMod.Kerberos : ClickhouseConnectionMod.Default;

        ClickHouseConnection dataSourceConnection = await ClickhouseConnectionFactory.GetConnectionAsync(
            dataSourceConnectionString,
            connectionMod,
            timeOut,
            cToken);

        // The linked source lets the reader command be cancelled through the caller's token and
        // through the cancellable execute call.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        await dataSourceConnection.OpenAsync(cToken);

        var dataSourceCommand = dataSourceConnection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token);
        dataSourceCommand.CommandText = readingQuery;

        var dataSourceReader = await dataSourceCommand
            .ExecuteCancellableReaderAsync(linkedCts);

        // The field descriptions are read from the reader right away, but rows are read lazily
        // through AsEnumerable, so data is fetched only while the consumer enumerates.
        var streamResult = new QueryResultStreaming(
            GetReaderFieldsData(dataSourceReader).ToArray(),
            dataSourceReader.AsEnumerable()
        );

        // Reader, command and connection stay open after this method returns. They are released
        // when the returned result is disposed, so callers must dispose it.
        streamResult.AttachDisposables(dataSourceReader, dataSourceCommand, dataSourceConnection);

        return streamResult;
    }
}
