/*
 * Manages data warehouse storage for ETL tables. It finds which schema holds each table's data,
 * drops those tables and their temporary load tables, copies tables with a timeout sized to their
 * row count, and runs queries against the warehouse. Schema names come from ETL table or data
 * source parameters stored in the metadata database context. When no such parameter exists, the
 * name is built from the license UID and the data source id. Subclasses set the warehouse type,
 * identifier quoting, the "copy structure" statement and empty-schema cleanup. Each warehouse
 * operation opens its own connection from the connection string chosen by that type and disposes
 * it before returning.
 */
using System.Data;
using System.Data.Common;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Extensions;
using ZaldeTec.DataConnectionHandlers;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DataHandlers;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DTOs.DataConnectionHandlersDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services;

using QLicenseCore;

namespace ZaldeTec.DataWarehouseConnectionHandlers;

public abstract class AbstractDataWarehouseConnectionHandler : IDataWarehouseConnectionHandler
{
    /// <summary>
    /// Chooses which data warehouse connection string GetDataWarehouseConnectionString reads from
    /// the settings.
    /// </summary>
    public abstract DataSourceType Type { get; }

    /// <summary>
    /// Metadata store queried for ETL tables, their parameters, data sources and the license
    /// configuration; this class never writes to it.
    /// </summary>
    protected ZaldeTecDatabaseContext DatabaseContext { get; private set; }

    protected ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; private set; }

    protected ILoggerFactory LoggerFactory { get; private set; }

    protected ILogger<DataSetsService> Logger { get; private set; }

    protected IStringLocalizer<SharedResource> Localizer { get; private set; }

    protected DataHandlerSettings Settings { get; private set; }

    protected IClickhouseConnectionFactory ClickhouseConnectionFactory { get; private set; }

    protected IDatabaseConnectionHandler DatabaseConnectionHandler { get; private set; }

    protected IDatabaseQueryHandler DatabaseQueryHandler { get; private set; }

    protected IDwhSchemasProvider DwhSchemasProvider { get; private set; }

    /// <summary>
    /// Supplies identifier quoting through Field and the select-all query text, so every schema and
    /// table name is quoted the way the concrete warehouse expects.
    /// </summary>
    protected abstract SqlExpressionBuilder ExpressionBuilder { get; }

    /// <summary>
    /// Both source and target arrive as already quoted "schema.table" names, because
    /// DuplicateTableAsync builds them before calling this.
    /// </summary>
    protected abstract string GetDuplicateTableWithoutDataQuery(
        string source,
        string target,
        bool checkExistence = false,
        string engine = null);

    /// <summary>
    /// Called only after a drop with needDeleteEmptyDatabaseSchema set; it receives the raw,
    /// unquoted schema name.
    /// </summary>
    protected abstract Task<bool> CheckAndDeleteEmptyStorageSchemaAsync(
        string databaseSchema,
        CancellationToken cToken = default);

    protected AbstractDataWarehouseConnectionHandler(
        DataConnectionHandlerConfig values,
        IDatabaseConnectionHandler databaseConnectionHandler,
        IDatabaseQueryHandler databaseQueryHandler)
    {
        // Services are copied once from the shared config bundle; the private setters keep them
        // fixed for the handler's lifetime.
        DatabaseContext = values.DatabaseContext;
        Localizer = values.Localizer;
        Logger = values.Logger;
        LoggerFactory = values.LoggerFactory;
        Settings = values.Settings;
        TraceEventsLogger = values.TraceEventsLogger;
        ClickhouseConnectionFactory = values.ClickhouseConnectionFactory;
        DatabaseConnectionHandler =  databaseConnectionHandler;
        DatabaseQueryHandler = databaseQueryHandler;
        DwhSchemasProvider = values.DwhSchemasProvider;
    }

    /// <summary>
    /// The base mapping returns None, so GetBusinessException leaves exceptions unchanged unless a
    /// subclass classifies engine errors.
    /// </summary>
    protected virtual ExceptionType GetExceptionType(Exception ex)
    {
        return ExceptionType.None;
    }

    public virtual async Task DeleteDataWarehouseEtlTableStorageAsync(
        int etlTableId,
        CancellationToken cToken = default)
    {
        // FirstAsync throws when no ETL table has this id, so a missing id fails before anything
        // is dropped.
        var etlTable = await DatabaseContext.EtlTables.FirstAsync(x => x.Id == etlTableId, cToken);
        await DeleteDataWarehouseEtlTableStorageAsync(etlTable, cToken);
    }

    public virtual async Task DeleteDataWarehouseEtlTableStorageAsync(
        EtlTable etlTable,
        CancellationToken cToken = default)
    {
        // The second argument asks the helper to throw when no data source id can be found;
        // section access tables are looked up without that request.
        var dataSourceId = EtlHelper.GetDataSourceId(
            etlTable,
            !(etlTable is SectionAccessTable));

        // The warehouse layout depends on the data source: a Folder-type source keeps extra
        // per-dataset temp tables in a separate schema, so it needs its own cleanup path.
        var isDataSetFromFolder = await DatabaseContext.DataSources
            .AnyAsync(
                dSource => dSource.Id == dataSourceId && dSource.DataSourceType == DataSourceType.Folder,
                cToken);

        if (isDataSetFromFolder)
        {
            var dwhConnectionString = GetDataWarehouseConnectionString();
            var dwhConnection = DatabaseConnectionHandler.CreateConnection(dwhConnectionString);
            try
            {
                // The folder cleanup expects an open connection, because it reuses a single
                // command for all six drops.
                await dwhConnection.OpenAsync(cToken);
                await DeleteDataWarehouseFolderEtlTableStorageAsync(
                    dwhConnection,
                    etlTable,
                    cToken);
            }
            finally
            {
                if (dwhConnection is not null)
                {
                    await dwhConnection.DisposeAsync();
                }
            }
        }
        else
        {
            // Non-folder sources keep the ETL table in its storage schema and a preliminary copy
            // in the shared temp schema; both are dropped, and each schema is removed if it ends
            // up empty.
            var etlSchemaName = await GetEtlTableStorageSchemaNameAsync(
                etlTable.Id,
                cToken);
            var etlTableName = DwhTableNameHelper.GetEtlTableName(etlTable);
            await DeleteDataWarehouseTableAsync(
                etlSchemaName,
                etlTableName,
                needDeleteEmptyDatabaseSchema: true,
                cToken);

            var tempTableSchemaName = await GetTempTableSchemaName(cToken);
            // The preliminary temp table is named only by data source id, so it is shared by all
            // ETL tables of that source.
            var tempTableName = DwhTableNameHelper.GetDwhTableName(
                dataSourceId,
                isPreliminary: true);
            await DeleteDataWarehouseTableAsync(
                tempTableSchemaName,
                tempTableName,
                needDeleteEmptyDatabaseSchema: true,
                cToken);
        }
    }

    /// <summary>
    /// Drops every table a folder dataset can leave behind: two tables in the storage schema, then
    /// four in the folder temp schema. Each drop uses IF EXISTS, so tables that were never created
    /// do not stop the sequence.
    /// </summary>
    private async Task DeleteDataWarehouseFolderEtlTableStorageAsync(
        DbConnection connection,
        EtlTable etlTable,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(connection);

        // Declared outside the try so the catch can log the table and query that were being
        // processed when the failure happened.
        string tableName = null;
        string dropTableQuery = null;

        try
        {
            var tableSchema = await GetEtlTableStorageSchemaNameAsync(
                etlTable.Id,
                cToken);

            // One command is reused, with only CommandText changed between drops.
            var command = connection.CreateCommand();

            var etlTableAndTempTable = new[]
            {
                DwhTableNameHelper.GetEtlTableName(etlTable),
                NamingHelper.GetDatasetLoadTempTableName(etlTable.Id),
            };

            foreach (var tableNameToDrop in etlTableAndTempTable)
            {
                tableName = QuoteIdentifier(tableSchema) + "." + QuoteIdentifier(tableNameToDrop);

                dropTableQuery = GetDropTableQuery(
                    tableName,
                    checkExistence: true);

                command.CommandText = dropTableQuery;
                await command.ExecuteNonQueryAsync(cToken);
            }

            // The storage schema and the folder temp schema are separate, so the second group of
            // drops switches schema first.
            tableSchema = await GetFolderTempTableSchemaNameAsync(
                etlTable,
                cToken);

            var dataSourceId = EtlHelper.GetDataSourceId(
                etlTable,
                throwException: true);

            // Covers the final and preliminary data-source-plus-dataset names from the name
            // helper, as well as the "_new" reload names from GetTempTableName with and without
            // the preview prefix.
            var tempTableNames = new[]
            {
                DwhTableNameHelper.GetDwhTableName(dataSourceId, etlTable.Id, false),
                DwhTableNameHelper.GetDwhTableName(dataSourceId, etlTable.Id, true),
                GetTempTableName(etlTable),
                GetTempTableName(etlTable, isPreliminaryLoad: true),
            };

            foreach (var tableNameToDrop in tempTableNames)
            {
                tableName = QuoteIdentifier(tableSchema) + "." + QuoteIdentifier(tableNameToDrop);

                dropTableQuery = GetDropTableQuery(
                    tableName,
                    checkExistence: true);

                command.CommandText = dropTableQuery;
                await command.ExecuteNonQueryAsync(cToken);
            }
        }
        catch (Exception ex)
        {
            // Logs the failing table and statement, then rethrows the original exception
            // unchanged.
            Logger.LogError(
                ex,
                "Error while dropping table \"{TableName}\". Query: {DropTableQuery}",
                tableName,
                dropTableQuery);

            throw;
        }
    }

    /// <summary>
    /// Builds a SELECT * over a temp table. With no dataset id it reads the data source's temp
    /// schema and a table named by source only. With a dataset id it reads the folder temp schema
    /// for that dataset and a table named by both ids.
    /// </summary>
    public virtual async Task<QueryBuilder> GetTempTableQuery(
        int dataSourceId,
        int? dataSetId = null,
        bool orderBy = false,
        bool isPreliminary = false,
        CancellationToken cToken = default)
    {
        string schemaName;
        string tableName;

        if (dataSetId is null)
        {
            schemaName = await DwhSchemasProvider
                .GetTempTableSchemaNameByAsync(
                    dataSourceId,
                    cToken);

            tableName = DwhTableNameHelper.GetDwhTableName(dataSourceId, isPreliminary);
        }
        else
        {
            schemaName = await DwhSchemasProvider
                .GetFolderTempTableSchemaNameAsync(
                    dataSetId.Value,
                    cToken);

            tableName = DwhTableNameHelper.GetDwhTableName(
                dataSourceId,
                dataSetId.Value,
                isPreliminary);
        }

        // Schema and table are quoted separately and joined with a dot, so a dot inside a name
        // cannot split the identifier.
        var query = new QueryBuilder(DatabaseQueryHandler)
        {
            SelectPart = "*",
            FromPart = $"{ExpressionBuilder.Field(schemaName)}.{ExpressionBuilder.Field(tableName)}",
        };

        return query;
    }

    public string GetDataWarehouseConnectionString()
    {
        return Settings.DatabaseSettings.GetDataWarehouseConnectionString(Type);
    }

    /// <summary>
    /// For data source 5 and ETL table 12 this gives "datasource_5_dataset_12_new"; for a
    /// preliminary load it gives "preview_datasource_5_dataset_12_new".
    /// </summary>
    protected string GetTempTableName(EtlTable etlTable, bool isPreliminaryLoad = false)
    {
        var dataSourceId = EtlHelper.GetDataSourceId(
            etlTable,
            throwException: true);

        var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}_new";

        if (isPreliminaryLoad)
        {
            tableName = "preview_" + tableName;
        }

        return tableName;
    }

    /// <summary>
    /// Returns the shared temp schema from settings without touching the database, wrapped in a
    /// completed task.
    /// </summary>
    protected Task<string> GetTempTableSchemaName(CancellationToken cToken = default)
    {
        return Task.FromResult(
            Settings.DatabaseSettings.DataWarehouse.Sources.All.SchemaName);
    }

    protected async Task<string> GetFolderTempTableSchemaNameAsync(
        EtlTable etlTable,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        var dataSourceId = EtlHelper.GetDataSourceId(
            etlTable,
            throwException: true);

        // Loads the data source only when the navigation property was not already populated, and
        // stores it on the entity for later use.
        etlTable.DataSource ??= await DatabaseContext.DataSources
            .FirstOrDefaultAsync(
                x => x.Id == dataSourceId,
                cToken);

        // Only folder-category sources have a per-dataset temp schema, so any other category is
        // rejected with an InvalidOperationException.
        if (etlTable.DataSource.Category != DataSourceCategory.Folder)
        {
            throw new InvalidOperationException(
                $"Method {nameof(GetFolderTempTableSchemaNameAsync)} applicable only " +
                $"to {DataSourceCategory.Folder} dataset's datasource category.");
        }

        // Parameters are loaded into memory and then filtered by name, so the name comparison runs
        // in .NET rather than in the database.
        var schemaName = (await DatabaseContext.EtlTableParameters
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken))
            .FirstOrDefault(
                x => x.Name == "FolderDatasetTempTableSchema")?.Value;

        if (schemaName is not null)
        {
            return schemaName;
        }

        // Data sets from folders were previously loaded to a schema that has
        // an uid of the current licensate in the name.
        return await GetTempTableOldSchemaNameAsync(cToken);
    }

    /// <summary>
    /// Builds the older schema name from the "tmp_files_" prefix and the license UID segment
    /// returned by GetDatabaseUid.
    /// </summary>
    private async Task<string> GetTempTableOldSchemaNameAsync(
        CancellationToken cToken = default)
    {
        var licenseUid = await GetDatabaseUid(cToken);
        return $"tmp_files_{licenseUid}";
    }

    protected string GetDropTableQuery(string tableName, bool checkExistence = false)
    {
        return GetDropQuery("TABLE", tableName, checkExistence);
    }

    /// <summary>
    /// Produces "DROP &lt;type&gt; &lt;name&gt;", or "DROP &lt;type&gt; IF EXISTS &lt;name&gt;"
    /// when checkExistence is set, passing the name through QuoteIdentifier.
    /// </summary>
    protected string GetDropQuery(
        string entityType,
        string entityName,
        bool checkExistence = false)
    {
        return $"DROP {entityType}" +
            (checkExistence ? " IF EXISTS" : string.Empty) +
            $" {QuoteIdentifier(entityName)}";
    }

    /// <summary>
    /// Appends the caller's SELECT text unchanged after "INSERT INTO &lt;name&gt;", so the select
    /// must return columns that match the target table.
    /// </summary>
    protected string GetInsertSelectQuery(string tableName, string selectQuery)
    {
        return "INSERT " +
            $"INTO {QuoteIdentifier(tableName)} {selectQuery}";
    }

    protected string QuoteIdentifier(string identifier)
    {
        return ExpressionBuilder.Field(identifier);
    }

    /// <summary>
    /// Wraps NoCommonType and TypeMismatch errors in IncompatibleColumnTypesException, keeping the
    /// original as the inner exception; every other classification returns the same exception
    /// object.
    /// </summary>
    protected Exception GetBusinessException(Exception ex)
    {
        var exType = GetExceptionType(ex);
        if
        (
            exType == ExceptionType.NoCommonType
            ||
            exType == ExceptionType.TypeMismatch
        )
        {
            return new IncompatibleColumnTypesException(ex.Message, ex);
        }

        return ex;
    }

    protected async Task ExecuteNonQueryAsync(
        DbConnection connection,
        string query,
        CancellationToken cToken = default)
    {
        // Opens the connection only if it was closed and closes it again only in that case, so a
        // caller's already open connection stays open afterwards.
        var connectionWasClosed = connection.State == ConnectionState.Closed;
        if (connectionWasClosed)
        {
            await connection.OpenAsync(cToken);
        }

        var command = connection.CreateCommand();

        command.CommandText = query;
        await command.ExecuteNonQueryAsync(cToken);

        if (connectionWasClosed)
        {
            await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Same-schema form of the copy: both source and target schema are set to schemaName.
    /// </summary>
    public Task DuplicateTableAsync(
        string schemaName,
        string originalTableName,
        string duplicateTableName,
        bool isNeedCopyData = false,
        CancellationToken cToken = default)
    {
        return DuplicateTableAsync(
            sourceSchemaName: schemaName,
            targetSchemaName: schemaName,
            originalTableName: originalTableName,
            duplicateTableName: duplicateTableName,
            isDataCopyNeeded: isNeedCopyData,
            cToken: cToken);
    }

    /// <summary>
    /// Copies a table's structure, and optionally its rows, into a target schema. The source row
    /// count sets the command timeout. Then the target database is created if missing, any existing
    /// target table is dropped, the structure is copied, and the rows are inserted when requested.
    /// Every failure, including parse or count errors, is rethrown as SqlLoadException.
    /// </summary>
    public virtual async Task DuplicateTableAsync(
        string sourceSchemaName,
        string targetSchemaName,
        string originalTableName,
        string duplicateTableName,
        bool isDataCopyNeeded = false,
        CancellationToken cToken = default)
    {
        var sourceFullName = QuoteIdentifier(sourceSchemaName) + "." + QuoteIdentifier(originalTableName);
        var targetFullName = QuoteIdentifier(targetSchemaName) + "." + QuoteIdentifier(duplicateTableName);

        try
        {
            var connectionString = GetDataWarehouseConnectionString();

            var countOfRecordsQuery = $"SELECT COUNT(*) FROM {sourceFullName}";

            // Single() requires the count query to return exactly one row with exactly one value;
            // any other shape throws and is wrapped below.
            var stringOfFilesCount = (await DatabaseConnectionHandler
                .GetQueryResultAsync(connectionString, countOfRecordsQuery, maxRows: null, cToken: cToken))
                .QueryData
                .QueryResult
                .Single()
                .Value
                .Single();

            // A large row count gives a longer timeout for the create, drop and insert commands
            // that follow.
            var numberOfRecords = long.Parse(stringOfFilesCount);
            var timeoutSeconds = GetReloadingCommandsTimeoutSeconds(numberOfRecords);

            var connectionParameters = new ConnectionStringParametersDTO
            {
                DatabaseName = sourceSchemaName,
                Timeout = timeoutSeconds,
            };

            // The connection string is rewritten to use the source schema as its database and to
            // carry the computed timeout.
            connectionString = DatabaseConnectionHandler.GetUpdatedConnectionString(
                connectionString,
                connectionParameters);

            var connection = DatabaseConnectionHandler.CreateConnection(connectionString);

            try
            {
                await connection.OpenAsync(cToken);

                var createTargetDbQuery = "CREATE " +
                    "DATABASE " +
                    "IF NOT EXISTS " +
                    $"{QuoteIdentifier(targetSchemaName)}";

                await ExecuteNonQueryAsync(connection, createTargetDbQuery, cToken);

                // Dropping any existing target first makes the copy replace an earlier duplicate
                // rather than fail on a name clash.
                await ExecuteNonQueryAsync(
                    connection,
                    GetDropTableQuery(targetFullName, checkExistence: true),
                    cToken);

                await ExecuteNonQueryAsync(
                    connection,
                    GetDuplicateTableWithoutDataQuery(sourceFullName, targetFullName),
                    cToken);

                if (isDataCopyNeeded)
                {
                    var selectQuery = ExpressionBuilder.GetSelectAllQuery(sourceFullName);
                    await ExecuteNonQueryAsync(
                        connection,
                        GetInsertSelectQuery(targetFullName, selectQuery),
                        cToken);
                }
            }
            finally
            {
                if (connection is not null)
                {
                    await connection.DisposeAsync();
                }
            }
        }
        catch (Exception ex)
        {
            throw new SqlLoadException(
                ex.Message,
                ex);
        }
    }

    /// <summary>
    /// Starts at 300 seconds, adds one second per 400 rows and caps the total at 86400. For
    /// example, 400 rows gives 300; 1,000,000 rows gives 300 + 2500 = 2800; 100,000,000 rows gives
    /// 250,300, which is capped to 86400.
    /// </summary>
    protected int GetReloadingCommandsTimeoutSeconds(long numberOfRecords)
    {
        var defaultTimeoutSeconds = 300;

        if (numberOfRecords > 400)
        {
            var additionalSecondsForCommands = numberOfRecords / 400;

            // Clamping the added seconds to int.MaxValue minus the base keeps the cast and the
            // addition from overflowing on very large counts.
            defaultTimeoutSeconds += (int)Math.Min(
                additionalSecondsForCommands,
                int.MaxValue - defaultTimeoutSeconds);
        }

        return Math.Min(86400, defaultTimeoutSeconds);
    }

    /// <summary>
    /// Returns the explicitly configured storage schema when one exists. Otherwise it reloads the
    /// ETL table to get its data source id and builds the default license-based name.
    /// </summary>
    public async Task<string> GetEtlTableStorageSchemaNameAsync(
        int etlTableId,
        CancellationToken cToken = default)
    {
        var etlTableDwhSchemaName = await
            GetEtlTableStorageSchemaNameOrDefaultAsync(
                etlTableId,
                cToken);

        if (etlTableDwhSchemaName is not null)
        {
            return etlTableDwhSchemaName;
        }

        var dataSourceId = EtlHelper.GetDataSourceId(
            await DatabaseContext.EtlTables
                .Where(ds => ds.Id == etlTableId)
                .FirstAsync(cToken),
            throwException: true);

        return await GetDefaultEtlTableStorageSchemaNameAsync(
            dataSourceId,
            cToken);
    }

    /// <summary>
    /// The result is the license UID segment, an underscore, and the non-preliminary warehouse
    /// table name for the data source.
    /// </summary>
    private async Task<string> GetDefaultEtlTableStorageSchemaNameAsync(
        int dataSourceId,
        CancellationToken cToken = default)
    {
        var licenseUid = await GetDatabaseUid(cToken);

        return licenseUid + "_" + DwhTableNameHelper.GetDwhTableName(
            dataSourceId,
            isPreliminary: false);
    }

    /// <summary>
    /// Looks first for a "DwhSchema" parameter on the ETL table, and for sub-datasets also accepts
    /// "SchemaName". Failing that, file-category sources fall back to the data source's
    /// "DWHSchemeName" parameter. Null means nothing is configured.
    /// </summary>
    public async Task<string> GetEtlTableStorageSchemaNameOrDefaultAsync(
        int etlTableId,
        CancellationToken cToken = default)
    {
        var etlTable = await DatabaseContext.EtlTables
            .FirstAsync(x => x.Id == etlTableId, cToken);

        var dwhSchemaName = (await DatabaseContext.EtlTableParameters
            .Where(x => x.EtlTableId == etlTableId)
            .ToListAsync(cToken))
            .Where(x => x.Name == "DwhSchema"
            || (etlTable.Type == EtlTableType.SubDataset &&
                x.Name == "SchemaName"))
            .Select(x => x.Value)
            .FirstOrDefault();

        if (dwhSchemaName is not null)
        {
            return dwhSchemaName;
        }

        var dataSourceId = EtlHelper.GetDataSourceId(
            etlTable,
            throwException: true);

        var datasourceData = await DatabaseContext.DataSources
            .FirstAsync(x => x.Id == dataSourceId, cToken);

        if (datasourceData.Category.IsFileSourceCategory())
        {
            // This lookup can itself return null when the file source has no such parameter.
            return await DatabaseContext.DataSourceParameters
                .Where(dsp =>
                    dsp.DataSourceId == datasourceData.Id
                    && dsp.Name == "DWHSchemeName")
                .Select(dsp => dsp.Value)
                .FirstOrDefaultAsync(cToken);
        }

        return null;
    }

    /// <summary>
    /// Reads the first license configuration row; FirstAsync throws if there is none.
    /// </summary>
    protected async Task<string> GetDatabaseUid(CancellationToken cToken = default)
    {
        var licenseConfig = await DatabaseContext.BILicenseConfigs.FirstAsync(cToken);

        // Keeps only the text before the first hyphen of the license UID, or the whole UID if it
        // has no hyphen.
        var licenseUid = licenseConfig.LicenseUID.Split("-")[0];
        return licenseUid;
    }

    /// <summary>
    /// Drops one table with IF EXISTS and, when requested, asks the subclass to remove the schema
    /// if it is now empty. Any failure is logged with the quoted name and rethrown.
    /// </summary>
    public async Task DeleteDataWarehouseTableAsync(
        string databaseSchema,
        string tableName,
        bool needDeleteEmptyDatabaseSchema = false,
        CancellationToken cToken = default)
    {
        // The schema is quoted here for the drop statement, but
        // CheckAndDeleteEmptyStorageSchemaAsync below receives the unquoted name.
        var qualifiedSchemaName = ExpressionBuilder.Field(databaseSchema);
        var tableSchema = qualifiedSchemaName + "." + ExpressionBuilder.Field(tableName);
        var dwhConnectionString = GetDataWarehouseConnectionString();
        var dwhConnection = DatabaseConnectionHandler.CreateConnection(dwhConnectionString);
        try
        {
            await dwhConnection.OpenAsync(cToken);

            using var command = dwhConnection.CreateCommand();
            try
            {
                command.CommandText = GetDropTableQuery(tableSchema, checkExistence: true);
                await command.ExecuteNonQueryAsync(cToken);

                if (needDeleteEmptyDatabaseSchema)
                {
                    await CheckAndDeleteEmptyStorageSchemaAsync(
                        databaseSchema: databaseSchema,
                        cToken);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "Error while dropping table {TableSchema}.",
                    tableSchema);

                throw;
            }
            finally
            {
                // The connection is closed after the drop and schema check, whether or not they
                // succeeded; the outer finally then disposes it.
                await dwhConnection.CloseAsync();
            }
        }
        finally
        {
            if (dwhConnection is not null)
            {
                await dwhConnection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Runs a query on the configured warehouse connection; maxRows is passed through unchanged,
    /// and null is passed as-is.
    /// </summary>
    public Task<QueryResult> GetDataWarehouseQueryResultAsync(
        string queryString,
        int? maxRows,
        CancellationToken cToken = default)
    {
        var connectionString = GetDataWarehouseConnectionString();
        return DatabaseConnectionHandler.GetQueryResultAsync(
            connectionString,
            queryString,
            maxRows,
            cToken: cToken);
    }
}
