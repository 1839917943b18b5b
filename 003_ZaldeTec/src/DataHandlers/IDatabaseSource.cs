using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.DataHandlers.QueryParameters;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// Handler for sources reached through a connection string. IDataWarehouse extends it.
/// </summary>
public interface IDatabaseSource : IDataSource, IQueryPartsHandler
{
	Task<string> ModifyQueryForeStorableDotnetTypesAsync(DataSource dataSource, string query, CancellationToken cToken = default);

	string ConstructQueryWithColumnNames(string originalQuery, IEnumerable<string> columnNames);

	string GetEmptyConnectionString();

	/// <summary>
	/// 	Подставляет в запрос значение вместо параметра.
	/// </summary>
	/// <param name="query">Запрос.</param>
	/// <param name="parameter">Параметр.</param>
	/// <param name="value">Значение параметра.</param>
	/// <param name="useQuotes">Указывает на необходимость брать результирующее значение в кавычки.</param>
	string SubstituteParameterValueInQuery(string query, string parameter, string value, bool useQuotes = false);

	/// <summary>
	/// limit and offset page the options, and searchText narrows them. countQuery true asks for the
	/// count query instead of rows.
	/// </summary>
	string GetFilterOptionsEtlQueryString(int limit, int offset, string searchText, string trueColumnName, string transformedQuery, DataSetFieldViewModel field, bool countQuery = false);

	/// <summary>
	/// offset and limit select one block of rows, for example offset 1000 with limit 500.
	/// </summary>
	Task<QueryData> ExtractDataBulkAsync(DataSource dataSource, QueryBuilder query, int offset, int limit, CancellationToken cToken = default);

	Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(DataSource dataSource, string tableName, CancellationToken cToken = default);

	Task<QueryBuilder> GetTempTableQuery(int dataSourceId, int? dataSetId = null, bool orderBy = false, bool isPreliminary = false, CancellationToken cToken = default);

	Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string readingQuery, string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// Unlike the plain streamed query, this one accepts an optional timeout.
	/// </summary>
	Task<QueryResultStreaming> GetDataSourceQueryResultStreamedAsync(DataSource dataSource, string readingQuery, System.TimeSpan? timeOut = null,
		string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// queryParameters is a params array after the optional arguments, so a caller passing
	/// parameters must also supply userName and cToken.
	/// </summary>
	Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string queryWithParameters, string userName = null, CancellationToken cToken = default, params QueryParameter[] queryParameters);

	Task<List<QueryFieldData>> GetMinMaxForNumericFields(string connectionString, string queryString, List<DataSetFieldViewModel> fields, IDataSource dataSourceHandler = null,
		DataSource dataSource = null, bool preferAlias = false, bool joinUnion = false, string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// limit is required, while offset may be null.
	/// </summary>
	Task<QueryResultStreaming> GetDataBulkStreamedAsync(DataSource dataSource, string readingQuery, int limit, int? offset = null,
		string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// Возвращает шаблон имени параметра в строке запроса во внутреннем представлении
	/// например [:someParameterName] или ({someParameterName})
	/// </summary>
	string GetParameterString(string parameterName);

	/// <summary>
	/// Высокоуровневый метод выполнения запроса. Именно он вызывается снаружи.
	/// </summary>
	/// <param name="connectionString">connectionString для доступа к БД</param>
	/// <param name="query">QueryBuilder интерпретируемый как построенный запрос</param>
	/// <param name="maxRows">Максимальное количество записей, считываемых из запроса</param>
	/// <param name="etl">Подготавливает временную таблицу при чтении складских данных</param>
	/// <param name="kerberosFlow">Нужно ли применять аутентификацию через импересонацию</param>
	Task<QueryResult> GetQueryResult(string connectionString, QueryBuilder query, int? maxRows, bool etl, bool kerberosFlow= false, bool noCache = false, string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// includeStringsMaxLength defaults to false, so string lengths are gathered only on request.
	/// </summary>
	Task<QueryFieldData[]> GetQuerySchemaAsync(DataSource dataSource, QueryBuilder query, bool includeStringsMaxLength = false, CancellationToken cToken = default);

	Task<bool> CheckAllFieldValuesIsUniqueAsync(DataSetField field, CancellationToken cToken = default);
}
