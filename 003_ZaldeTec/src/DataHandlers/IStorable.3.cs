using Cronos;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// Handler for Storing Data sets in Backend
/// </summary>
public partial interface IStorable
{
	#region Load Data
	/// <summary>
	/// This method will be used when user presses Sync, and refreshes a dataset from SQL Server to ZaldeTec Data Warehouse
	/// </summary>
	Task LoadDataAsync(DataTransferJobInfo currentDataTransferJobInfo, EtlTable etlTable, string userId, Guid transferId,
		bool startFromCrone = false, CronExpression croneExpression = null, IPublisher eventsPublisher = null, CancellationToken cToken = default);

	/// <summary>
	/// Loading Query result into temp schema, later will be swapped in actual table
	/// </summary>
	Task LoadDataIntoTempTableAsync(DataSource dataSource, bool needTransfersLogs = false, Guid transferId = default(Guid),
		string userId = null, EtlTable etlTable = null, bool startFromCrone = false, CancellationToken cToken = default);

	/// <summary>
	/// Folder variant of the temp-table load, taking the EtlTable alone.
	/// </summary>
	Task LoadFolderDataIntoTempTableAsync(EtlTable etlTable, CancellationToken cToken = default);

	/// <summary>
	/// Appends to the dataset's own table.
	/// </summary>
	Task AppendDataAsync(DataSet dataSet, QueryResultStreaming queryResultStreaming, CancellationToken cToken = default);

	/// <summary>
	/// Appends to a table found by data source id and schema name.
	/// </summary>
	Task AppendDataAsync(int dataSourceId, string tableSchemaName, QueryResultStreaming queryResultStreaming, CancellationToken cToken = default);

	#endregion

	/// <summary>
	/// Looks the table up by id. Both flags default to false.
	/// </summary>
	Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(int etlTableId, bool checkTransformations = false,
		bool checkDataSetQueryChanged = false, CancellationToken cToken = default);

	/// <summary>
	/// Entity overload of the id lookup above. The flags have the same defaults.
	/// </summary>
	Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(EtlTable etlTable, bool checkTransformations = false,
		bool checkDataSetQueryChanged = false, CancellationToken cToken = default);

	/// <summary>
	/// Id overload of CheckDataSetLoadedAsync taking an EtlTable.
	/// </summary>
	Task<bool> CheckDataSetLoadedAsync(int etlTableId, bool checkTransformations = false,
		bool checkDataSetQueryChanged = false, CancellationToken cToken = default);

	/// <summary>
	/// Checks whether dataSet is loaded in configured schema or not
	/// </summary>
	/// <returns>True if DataSet is loaded, otherwise False</returns>
	Task<bool> CheckDataSetLoadedAsync(EtlTable etlTable, bool checkTransformations = false,
		bool checkDataSetQueryChanged = false, CancellationToken cToken = default);

	/// <summary>
	/// checkAnyRowsExistence defaults to true, so an empty table is reported as not loaded unless
	/// it is turned off.
	/// </summary>
	Task<bool> CheckDataSetLoadedAsync(string storageSchema, EtlTable etlTable, bool checkAnyRowsExistence = true
		, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default);

	/// <summary>
	/// With checkAnyRowsExistence true, the table must also hold rows.
	/// </summary>
	Task<bool> CheckTableExistenceAsync(string storageSchema, string tableName, bool checkAnyRowsExistence = true, CancellationToken cToken = default);


	/// <summary>
	/// Modifies all (including intermediary)request's fields to forestable data format, to ensure valid sorting and possible using ShortName
	/// </summary>
	/// <param name="datasetLocationSchema">Physical location of dataset table to apply modification</param>
	/// <param name="dataSet">The datasets, which fields will be modified</param>
	/// <param name="query">Request, which fields have to be modified</param>
	/// <param name="changeStringsTypes">If true, all textual types are changed to String and effect of custom length will be lost</param>
	/// <param name="cToken">Cancellation token</param>
	/// <remarks>
	/// <see cref="DataSourceHandlerOld.ModifyFieldsToForestableType"/> and <see cref="DataSourceHandlerOld.ModifyFieldsToForestableTypeAsync"/> works only with old dataset ORM <see cref="DataSet"/>
	/// </remarks>
	/// <returns></returns>
	Task ChangeFieldsToStorableTypesAsync(string datasetLocationSchema, DataSet dataSet, QueryBuilder query,
		bool changeStringsTypes = false, CancellationToken cToken = default);

	/// <summary>
	/// Removes custom length limits from the dataset's string columns.
	/// </summary>
	Task UnsetStringColumnsLimitationsAsync(DataSet dataSet, CancellationToken cToken = default);

	/// <summary>
	/// May return a default instead of a schema, so check before use.
	/// </summary>
	Task<ColumnSchema[]> GetEtlTableSchemaOrDefaultAsync(string etlTableLocationSchema, EtlTable etlTable,
		CancellationToken cToken = default);
	/// <summary>
	/// Same default-on-absence contract, by schema and table name.
	/// </summary>
	Task<ColumnSchema[]> GetTableSchemaOrDefaultAsync(string tableLocationSchema, string tableName, CancellationToken cToken = default);
	/// <summary>
	/// Only this overload takes an optional timeout.
	/// </summary>
	Task PerformStorageOptimizationsAsync(string etlTableLocationSchema, EtlTable etlTable, TimeSpan? timeout = null, CancellationToken cToken = default);
	/// <summary>
	/// Overload by schema and table name, without a timeout.
	/// </summary>
	Task PerformStorageOptimizationsAsync(string datasetLocationSchema, string tableName, CancellationToken cToken = default);

	/// <summary>
	/// Inserts query to database (Just Insert, not create or append)
	/// </summary>
	/// <param name="schemaName">Database schema</param>
	/// <param name="tableName">Target table</param>
	/// <param name="query">Data to insert</param>
	/// <param name="queryParameters">Additional Parameters for Query</param>
	/// <param name="cToken">Cancellation token</param>
	Task InsertQueryToTableAsync(string schemaName, string tableName, string query, List<QueryParameter> queryParameters = null, CancellationToken cToken = default);

	/// <summary>
	/// Rename table
	/// </summary>
	/// <param name="oldFullName"></param>
	/// <param name="newFullName"></param>
	/// <param name="cToken"></param>
	/// <returns></returns>
	Task RenameTableAsync(string oldFullName, string newFullName, CancellationToken cToken = default);

	/// <summary>
	/// Rename table
	/// </summary>
	/// <param name="schemaName"></param>
	/// <param name="oldTableName"></param>
	/// <param name="newTableName"></param>
	/// <param name="cToken"></param>
	/// <returns></returns>
	Task RenameTableAsync(string schemaName, string oldTableName, string newTableName, CancellationToken cToken = default);
	/// <summary>
	/// Removes the warehouse storage of the whole data source.
	/// </summary>
	Task DeleteDataWarehouseDataSourceStorageAsync(DataSource dataSource, CancellationToken cToken = default);
	/// <summary>
	/// needDeleteEmptyDatabaseSchema, false by default, also removes the schema once it is empty.
	/// </summary>
	Task DeleteDataWarehouseTableAsync(string databaseSchema, string tableName, bool needDeleteEmptyDatabaseSchema = false, CancellationToken cToken = default);

	/// <summary>
	/// Removes storage for one EtlTable.
	/// </summary>
	Task DeleteDataWarehouseEtlTableStorageAsync(EtlTable etlTable, CancellationToken cToken = default);
	/// <summary>
	/// Id overload of the storage removal above.
	/// </summary>
	Task DeleteDataWarehouseEtlTableStorageAsync(int etlTableId, CancellationToken cToken = default);

	/// <summary>
	/// dateEnd is nullable, so a status can be recorded before the transfer ends.
	/// </summary>
	Task SetEtlTableTransferStatusAsync(EtlTable etlTable, string userId, string userName
		, DataTransferJobStatus status, DateTime dateStart, DateTime? dateEnd, string comment
		, CancellationToken cToken = default);

	/// <summary>
	/// Returns a path to table of the <see cref="DataSet"/> placed in that schema
	/// </summary>
	Task<string> GetDatasetTablePathAsync(DataSet dataSet, CancellationToken cToken = default);

	/// <summary>
	/// Returns a path to table related to the <see cref="EtlTable"/>
	/// </summary>
	string GetEtlTablePath(string etlTableLocationSchema, EtlTable etlTable);

	/// <summary>
	/// Copies within one schema, and the rows only when isNeedCopyData is true.
	/// </summary>
	Task DuplicateTableAsync(string schemaName, string originalTableName, string duplicateTableName,
		bool isNeedCopyData = false, CancellationToken cToken = default);
	/// <summary>
	/// Copies between schemas under the same isNeedCopyData rule.
	/// </summary>
	Task DuplicateTableAsync(string sourceSchemaName, string targetSchemaName, string originalTableName, string duplicateTableName,
		bool isNeedCopyData = false, CancellationToken cToken = default);
}
