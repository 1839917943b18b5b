/*
 * Defines what each relational source handler adds on top of IDataSource: reading schemas and
 * column names, building filter, limit-offset and parameter fragments of SQL text, and running
 * queries either fully into a QueryResult or as streams. Each handler also exposes its
 * SqlExpressionBuilder and dialect flags such as DoNotUseCtes and
 * AlwaysWrapQueriesWhenLimitPartIsAdded, so shared query code can ask about the dialect without
 * knowing the concrete handler.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.QueryParameters;

namespace ZaldeTec.DataHandlers;

public interface IDatabaseSource : IDataSource
{
	/// <summary>
	/// Modifies the query for data types that can be stored in DataWarehouse
	/// </summary>
	Task<string> ModifyQueryForeStorableDotnetTypesAsync(DataSource dataSource, string query,  CancellationToken cToken = default);
	string ConstructQueryWithColumnNames(string originalQuery, IEnumerable<string> columnNames);
	string GetEmptyConnectionString();
	SqlExpressionBuilder ExpressionBuilder { get; }
	/// <summary>
	/// useQuotes defaults to false, so quoting of the substituted value must be requested
	/// explicitly.
	/// </summary>
	string SubstituteParameterValueInQuery(string query, string parameter, string value, bool useQuotes = false);
	/// <summary>
	/// limit, offset and searchText page and narrow the option list; countQuery defaults to false
	/// and asks for a count form instead.
	/// </summary>
	string GetFilterOptionsEtlQueryString(int limit, int offset, string searchText, string trueColumnName, string transformedQuery, DataSetFieldViewModel field, bool countQuery = false);
	Task<QueryData> ExtractDataBulkAsync(DataSource dataSource, QueryBuilder query, int offset, int limit, CancellationToken cToken = default);

	Task<bool> ValidateModelConnection(int leftFieldId, int rightFieldId, ModelRelationshipType relationshipType, CancellationToken cToken = default);

	Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(DataSource dataSource, string tableName, CancellationToken cToken = default);

	/// <summary>
	/// Returns Query for Loading data in temp table
	/// </summary>
	Task<QueryBuilder> GetTempTableQuery(int dataSourceId, int? dataSetId = null, bool orderBy = false, bool isPreliminary = false, CancellationToken cToken = default);

	Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string readingQuery, string userName = null, CancellationToken cToken = default);

	Task<QueryResultStreaming> GetDataSourceQueryResultStreamedAsync(DataSource dataSource, string readingQuery, TimeSpan? timeOut = null,
		string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// queryParameters is a params array placed after the token, so a positional call must supply
	/// userName and cToken before any parameters.
	/// </summary>
	Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string queryWithParameters, string userName = null
		, CancellationToken cToken = default, params QueryParameter[] queryParameters);

	Task<List<QueryFieldData>> GetMinMaxForNumericFields(string connectionString, string queryString, List<DataSetFieldViewModel> fields, IDataSource dataSourceHandler = null, DataSource dataSource = null, bool preferAlias = false, bool joinUnion = false, string userName = null, CancellationToken cToken = default);
	/// <summary>
	/// offset is nullable while limit is required.
	/// </summary>
	Task<QueryResultStreaming> GetDataBulkStreamedAsync(DataSource dataSource, string readingQuery, int limit, int? offset = null,string userName = null, CancellationToken cToken = default);
	string GetParameterString(string parameterName);
	string GetQueryFilterPart(List<SerializationTypes.DashboardItem.DataFilterGroup> dataFilters, List<SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, IEnumerable<EtlTableField> relatedDataSetFields, QueryConstructionMode filterMode, Dictionary<string, string> selectArguments = null);
	string QuoteIdentifier(string identifier);

	string DefaultOrderByPart { get; }

	/// <summary>
	/// etl is a required argument here, unlike the file source GetQueryResult, where it defaults to
	/// false.
	/// </summary>
	Task<QueryResult> GetQueryResult(string connectionString, QueryBuilder query, int? maxRows,
		bool etl, bool kerberosFlow = false, bool noCache = false, string userName = null,CancellationToken cToken = default);

	/// <summary>
	/// Takes nullable limit and offset plus the ReadOnlyQuery being limited, so the fragment can
	/// depend on the query itself.
	/// </summary>
	string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query);

	/// <summary>
	/// When true, a query is to be wrapped before a limit part is added to it.
	/// </summary>
	bool AlwaysWrapQueriesWhenLimitPartIsAdded { get; }
	
	bool DoNotUseCtes { get; }

	string DbmsName { get; }

	/// <summary>
	/// includeStringsMaxLength defaults to false.
	/// </summary>
	Task<QueryFieldData[]> GetQuerySchemaAsync(DataSource dataSource, QueryBuilder query, bool includeStringsMaxLength = false,
		CancellationToken cToken = default);
}
