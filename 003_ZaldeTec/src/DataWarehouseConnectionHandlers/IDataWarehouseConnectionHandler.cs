/*
 * Declares the data warehouse side of storage handling: reading the connection string, dropping or
 * copying warehouse tables, running a raw query string, resolving the storage schema of an ETL
 * table and building a query over a temporary table. Every async member accepts a
 * CancellationToken that defaults to none, so callers may omit it.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.ETL.Services;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataWarehouseConnectionHandlers;

public interface IDataWarehouseConnectionHandler
{
    string GetDataWarehouseConnectionString();

    /// <summary>
    /// Overloaded to accept either the EtlTable entity or only its integer id.
    /// </summary>
    Task DeleteDataWarehouseEtlTableStorageAsync(
        EtlTable etlTable,
        CancellationToken cToken = default
    );

    Task DeleteDataWarehouseEtlTableStorageAsync(
        int etlTableId,
        CancellationToken cToken = default
    );

    /// <summary>
    /// needDeleteEmptyDatabaseSchema defaults to false, so removal of the schema is requested only
    /// when a caller passes true.
    /// </summary>
    Task DeleteDataWarehouseTableAsync(
        string databaseSchema,
        string tableName,
        bool needDeleteEmptyDatabaseSchema = false,
        CancellationToken cToken = default
    );

    Task DuplicateTableAsync(
        string schemaName,
        string originalTableName,
        string duplicateTableName,
        bool isNeedCopyData = false,
        CancellationToken cToken = default
    );

    /// <summary>
    ///  Used when we need to duplicate table in another schema
    /// </summary>
    Task DuplicateTableAsync(
        string sourceSchemaName,
        string targetSchemaName,
        string originalTableName,
        string duplicateTableName,
        bool isDataCopyNeeded = false,
        CancellationToken cToken = default
    );

    /// <summary>
    /// maxRows is nullable, so a caller can pass null and supply no row count at all.
    /// </summary>
    Task<QueryResult> GetDataWarehouseQueryResultAsync(
        string queryString,
        int? maxRows,
        CancellationToken cToken = default
    );

    Task<string> GetEtlTableStorageSchemaNameAsync(
        int etlTableId,
        CancellationToken cToken = default
    );

    Task<string> GetEtlTableStorageSchemaNameOrDefaultAsync(
        int etlTableId,
        CancellationToken cToken = default
    );

    Task<QueryBuilder> GetTempTableQuery(
        int dataSourceId,
        int? dataSetId = null,
        bool orderBy = false,
        bool isPreliminary = false,
        CancellationToken cToken = default
    );
}
