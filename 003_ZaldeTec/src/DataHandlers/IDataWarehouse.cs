/*
 * Declares the data warehouse contract. It combines the database-source, data-source and
 * query-parts contracts with operations specific to the warehouse. Callers build QueryBuilder
 * queries, such as base queries for ETL tables, variable queries, intersect queries and
 * count-distinct queries. They then pass those queries to members that return full, streamed,
 * scalar or integer results. Every Task-returning member declared here takes a cancellation token
 * that defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Core.Enums;
using System;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using System.Collections.Immutable;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// IDatabaseSource already extends IDataSource and IQueryPartsHandler, so one implementation
/// satisfies all three through a single hierarchy.
/// </summary>
public interface IDataWarehouse : IDatabaseSource, IDataSource, IQueryPartsHandler
{
	/// <summary>
	/// 	Выполняет запрос к DWH.
	/// </summary>
	/// <param name="query">Запрос.</param>
	/// <param name="maxRows">Максимальное кличество строк в запросе.</param>
	/// <param name="noCache">Признак - не было ли запроса ранее? [false = кэшировать в памяти, true = удалить кэш]</param>
	/// <param name="cToken">Токен отмены асинхронной операции.</param>
	Task<QueryResult> GetDataWarehouseQueryResult(
		QueryBuilder query,
		int? maxRows,
		bool noCache = false,
		CancellationToken cToken = default);

	/// <summary>
	/// 	Формирует базовый запрос для переменных.
	/// </summary>
	/// <param name="applicationId">Идентификатор приложения.</param>
	Task<QueryBuilder> ConstructVariableQuery(
		int applicationId,
		Dictionary<string, Database.Models.DashboardItem.DataConfig> dataConfigs,
		DataConfigAdditional dataConfigAdditional,
		CancellationToken cToken = default);

	/// <summary>
	/// Takes both the full filter set and the current filters, plus RLS filters, view options and
	/// an optional sort config.
	/// </summary>
	Task<QueryResult> GetFilterOptionValuesByFieldIdAsync(DataSource dataSource, DataSetFieldDTO targetDataSetField,
		int applicationId, List<DataFilterGroup> allDataFilters,
		List<DataFilterGroup> dataFilters, List<DataFilterGroup> rlsFilters,
		DashboardItemViewOptionsViewModel options, IEnumerable<DataConfigItem> sortConfigData = null, CancellationToken cToken = default);

	/// <summary>
	/// Also takes an optional filter type and a list of values alongside the filter groups.
	/// </summary>
	Task<QueryResult> GetDistinctValuesCountByFieldIdAsync(DataSource dataSource, DataSetFieldDTO targetDataSetField,
		int applicationId, List<DataFilterGroup> allDataFilters,
		List<DataFilterGroup> dataFilters, List<DataFilterGroup> rlsFilters, FilterType? filterType,
		List<string> values, CancellationToken cToken = default);

	/// <summary>
	/// Unlike the two members above, this takes a DataSetField entity rather than a
	/// DataSetFieldDTO, and only RLS filters.
	/// </summary>
	Task<QueryResult> GetPossibleFilterValuesByFieldIdAsync(DataSource dataSource, DataSetField targetDataSetField,
		int applicationId, List<DataFilterGroup> rlsFilters, List<string> values, CancellationToken cToken = default);

	/// <summary>
	/// The result has the same shape as IDataSource.CheckConnectivity, a bool paired with an
	/// Exception, but it is keyed by a data source.
	/// </summary>
	Task<KeyValuePair<bool, Exception>> CheckDataWarehouseConnectivity(DataSource dataSource, CancellationToken cToken = default);

	/// <summary>
	/// userName is optional and defaults to null.
	/// </summary>
	Task LoadDatabaseDataIntoTempTable(EtlTable etlTable, QueryBuilder query, bool isPreliminaryLoad, string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// The async form takes only the ETL table, while the synchronous overload below also takes a
	/// custom DWH storage schema.
	/// </summary>
	Task<QueryBuilder> ConstructDataWarehouseBaseQueryAsync(EtlTable etlTable, CancellationToken cToken = default);

	QueryBuilder ConstructDataWarehouseBaseQuery(
		string customDwhStorageSchema, EtlTable etlTable);

	/// <summary>
	/// Получить строку подключения для к DataWarehouse.
	/// </summary>
	string GetDataWarehouseConnectionString();

	/// <summary>
	/// Получить символ десятичного разделителя текущего шаблона регионализации
	/// </summary>
	Task<string> GetDbDecimalSeparatorAsync(CancellationToken cToken = default);

	Task SaveQueryResultToDbAsync(QueryResult queryResult, string databaseName, string tableName, CancellationToken cToken = default);

	/// <summary>
	/// isNeedCopyData defaults to false.
	/// </summary>
	Task DuplicateTableAsync(string databaseName, string originalTableName, string duplicateTableName, bool isNeedCopyData = false, CancellationToken cToken = default);

	/// <summary>
	/// Unlike the IDatabaseSource members of the same name, this overload takes no DataSource
	/// argument.
	/// </summary>
	Task<QueryResultStreaming> GetQueryResultStreamedAsync(string readingQuery, string userName = null, CancellationToken cToken = default); 

	/// <summary>
	/// Returns the names as an immutable list.
	/// </summary>
	Task<IImmutableList<string>> GetListNamePrimaryKeysOfTableAsync(string schemaName, string tableName, CancellationToken cToken = default);

	/// <summary>
	/// Pairs leftField with leftQuery and rightField with rightQuery.
	/// </summary>
	QueryBuilder ConstructIntersectQuery(DataSetField leftField, DataSetField rightField, string leftQuery, string rightQuery);

	QueryBuilder ConstructCountDistinctQuery(DataSetField field, string baseQuery);

	/// <summary>
	/// Takes a whole DataSet and a command timeout, and returns a QueryTransformationInfoObject
	/// rather than the QueryBuilder returned by IDataSource.ConstructQueryByTransformations.
	/// </summary>
	Task<QueryTransformationInfoObject> ConstructQueryByTransformationsAsync(DataSet dataSet,
		DataSource dataSource, TimeSpan commandTimeout, CancellationToken cToken = default);

	/// <summary>
	/// Returns an untyped object, while the generic overload below returns the value as T.
	/// </summary>
	Task<object> GetScalarQueryResultAsync(QueryBuilder query, CancellationToken cToken = default);

	Task<T> GetScalarQueryResultAsync<T>(QueryBuilder query, CancellationToken cToken = default);

	Task<int> ExecuteNonQueryAsync(QueryBuilder query, CancellationToken cToken = default);

	Task<string> GetRowOrderColumnNameOrDefaultAsync(EtlTable etlTable, CancellationToken cToken = default);
}
