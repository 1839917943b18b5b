/*
 * Extends IDatabaseSource with the warehouse-side contract: building QueryBuilder objects for
 * dashboard items, table totals, variables and filter lists, then running them through
 * GetDataWarehouseQueryResult or the scalar and non-query calls. Building and running a query are
 * separate steps, so a caller first awaits a Construct method and then hands the returned
 * QueryBuilder to an executing member. Other members load source queries into temp tables, save,
 * copy and duplicate tables, and stream results. Every asynchronous member takes a
 * CancellationToken that defaults to none.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers;

public interface IDataWarehouse : IDatabaseSource
{
	/// <summary>
	/// A null maxRows passes no row cap; noCache defaults to false, so callers must opt out of
	/// caching explicitly.
	/// </summary>
	Task<QueryResult> GetDataWarehouseQueryResult(QueryBuilder query, int? maxRows, bool noCache = false, CancellationToken cToken = default);

	/// <summary>
	/// Creates query to get data for dashboard item render by it's data configurations
	/// </summary>
	Task<QueryBuilder> ConstructDashboardItemQueryAsync(int applicationId, Dictionary<string, DashboardItem.DataConfig> dataConfigs, DashboardItem.DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel options, int? limit, IEnumerable<string> columnNames = null, GraphType? graphType = null, string addToSelectArguments = null, CancellationToken cToken = default);

	/// <summary>
	/// Creates query for total for tables because of potential time/space consuming wrapping for union queries
	/// </summary>
	Task<QueryBuilder> ConstructTableTotalQueryAsync(int applicationId, Dictionary<string, DashboardItem.DataConfig> dataConfigs, DashboardItem.DataConfigAdditional dataConfigAdditional, Dictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem> flatDataConfigs, IEnumerable<string> columnNames = null, string addToSelectArguments = null, DashboardItemViewOptionsViewModel viewOptions = null, CancellationToken cToken = default);

	/// <summary>
	/// Creates query by data configurations
	/// </summary>
	/// <param name="subQueriesPostfix">adds to unique names in queries to avoid conflicts in DBMS as Oracle</param>
	Task<QueryBuilder> ConstructDashboardQuery(int applicationId, Dictionary<string, DashboardItem.DataConfig> dataConfigs, DashboardItem.DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel options, int? limit, IEnumerable<string> columnNames = null, GraphType? graphType = null, string addToSelectArguments = null, bool totalPart = false, string subQueriesPostfix = null, CancellationToken cToken = default);

	/// <summary>
	/// Creates query to return a single value for a specified variable
	/// </summary>
	Task<QueryBuilder> ConstructVariableQuery(int applicationId, Dictionary<string, DashboardItem.DataConfig> dataConfigs, DashboardItem.DataConfigAdditional dataConfigAdditional, CancellationToken cToken = default);

	/// <summary>
	/// Pages the distinct values of one field with limit and offset while applying both the
	/// ordinary filters and rlsFilters; sortConfigData may be left null.
	/// </summary>
	Task<QueryResult> GetDistinctValuesByFieldIdAsync(DataSource dataSource, DataSetField targetDataSetField, int applicationId, List<SerializationTypes.DashboardItem.DataFilterGroup> dataFilters, List<SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, int limit, int offset, IEnumerable<Core.SerializationTypes.DashboardItem.DataConfigItem> sortConfigData = null, CancellationToken cToken = default);


	/// <summary>
	/// Unlike the paged distinct-values call, this takes allDataFilters alongside dataFilters and
	/// view options instead of limit and offset.
	/// </summary>
	Task<QueryResult> GetFilterOptionValuesByFieldIdAsync(DataSource dataSource, DataSetField targetDataSetField, int applicationId, List<SerializationTypes.DashboardItem.DataFilterGroup> allDataFilters, List<SerializationTypes.DashboardItem.DataFilterGroup> dataFilters, List<SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, DashboardItemViewOptionsViewModel options, IEnumerable<Core.SerializationTypes.DashboardItem.DataConfigItem> sortConfigData = null, CancellationToken cToken = default);

	/// <summary>
	/// Takes the same filter lists plus a nullable filterType and an explicit values list, and
	/// returns the count inside a QueryResult rather than as an int.
	/// </summary>
	Task<QueryResult> GetDistinctValuesCountByFieldIdAsync(DataSource dataSource, DataSetField targetDataSetField, int applicationId, List<SerializationTypes.DashboardItem.DataFilterGroup> allDataFilters, List<SerializationTypes.DashboardItem.DataFilterGroup> dataFilters, List<SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, FilterType? filterType, List<string> values, CancellationToken cToken = default);

	/// <summary>
	/// Takes only rlsFilters and a values list, with no ordinary data filters.
	/// </summary>
	Task<QueryResult> GetPossibleFilterValuesByFieldIdAsync(DataSource dataSource, DataSetField targetDataSetField, int applicationId, List<SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, List<string> values, CancellationToken cToken = default);

	/// <summary>
	/// Returns a pair whose Key is a bool and whose Value is an Exception, so a failed check can
	/// come back as data instead of being thrown.
	/// </summary>
	Task<KeyValuePair<bool, Exception>> CheckDataWarehouseConnectivity(DataSource dataSource, CancellationToken cToken = default);

	/// <summary>
	/// isPreliminaryLoad separates a preliminary load from a full one; userName is optional and
	/// defaults to null.
	/// </summary>
	Task LoadDatabaseDataIntoTempTable(EtlTable etlTable, QueryBuilder query, bool isPreliminaryLoad, string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// The async overload resolves the base query from the EtlTable alone, while the synchronous
	/// overload below takes the storage schema explicitly.
	/// </summary>
	Task<QueryBuilder> ConstructDataWarehouseBaseQueryAsync(EtlTable etlTable, CancellationToken cToken = default);

	QueryBuilder ConstructDataWarehouseBaseQuery(string customDwhStorageSchema, EtlTable etlTable);

	string GetDataWarehouseConnectionString();

	/// <summary>
	/// Asks the database for its decimal separator and returns it as text.
	/// </summary>
	Task<string> GetDbDecimalSeparatorAsync(CancellationToken cToken = default);

	/// <summary>
	/// Writes a QueryResult already held in memory into the named database and table.
	/// </summary>
	Task SaveQueryResultToDbAsync(QueryResult queryResult, string databaseName, string tableName, CancellationToken cToken = default);

	/// <summary>
	/// isNeedCopyData defaults to false, so copying rows must be requested explicitly.
	/// </summary>
	Task DuplicateTableAsync(string databaseName, string originalTableName, string duplicateTableName, bool isNeedCopyData = false, CancellationToken cToken = default);

	/// <summary>
	/// Takes raw SQL text rather than a QueryBuilder and returns rows as a stream; it overloads the
	/// IDatabaseSource versions of the same name that also take a DataSource.
	/// </summary>
	Task<QueryResultStreaming> GetQueryResultStreamedAsync(string readingQuery, string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// Returns the primary-key column names as an immutable list.
	/// </summary>
	Task<IImmutableList<string>> GetListNamePrimaryKeysOfTableAsync(string schemaName, string tableName, CancellationToken cToken = default);
	/// <summary>
	/// The intersect and count-distinct builders take their base queries as strings and return a
	/// QueryBuilder synchronously.
	/// </summary>
	QueryBuilder ConstructIntersectQuery(DataSetField leftField, DataSetField rightField, string leftQuery, string rightQuery);
	QueryBuilder ConstructCountDistinctQuery(DataSetField field, string baseQuery);
	/// <summary>
	/// commandTimeout is a required TimeSpan here, not an optional one.
	/// </summary>
	Task<QueryTransformationInfoObject> ConstructQueryByTransformationsAsync(DataSet dataSet, DataSource dataSource, TimeSpan commandTimeout, CancellationToken cToken = default);

	/// <summary>
	/// The untyped overload returns object for the caller to cast; the generic one below returns T
	/// directly.
	/// </summary>
	Task<object> GetScalarQueryResultAsync(QueryBuilder query, CancellationToken cToken = default);
	Task<T> GetScalarQueryResultAsync<T>(QueryBuilder query, CancellationToken cToken = default);
	Task<int> ExecuteNonQueryAsync(QueryBuilder query, CancellationToken cToken = default);

	/// <summary>
	/// Per the OrDefault suffix, callers should be ready for a default value instead of a column
	/// name.
	/// </summary>
	Task<string> GetRowOrderColumnNameOrDefaultAsync(EtlTable etlTable, CancellationToken cToken = default);
}
