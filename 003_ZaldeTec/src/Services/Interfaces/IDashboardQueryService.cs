/*
 * Declares async builders for dashboard queries: CTEs, whole dashboards and single items, table
 * totals, an ETL warehouse base query, distinct field values and common queries. Each one returns
 * a QueryBuilder rather than rows, so running the query is left to the caller.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.Interfaces;
public interface IDashboardQueryService
{
	Task<QueryBuilder> ConstructCteQueryAsync(QueryComposerDataDTO queryComposerData);

	Task<QueryBuilder> ConstructDashboardItemQueryAsync(DashboardQueryDTO dashboardQueryData) ;

	Task<QueryBuilder> ConstructDashboardQueryAsync(DashboardQueryDTO dashboardQueryData);

	Task<QueryBuilder> ConstructTableTotalQueryAsync(DashboardQueryDTO queryData);

	Task<QueryBuilder> ConstructDataWarehouseBaseQueryAsync(EtlTable etlTable, CancellationToken cToken = default);

	/// <summary>
	/// Paging is set by limit and offset. rlsFilters arrive separately from dataFilters. Sorting,
	/// subquery mode and the CTE alias are optional and have defaults.
	/// </summary>
	Task<QueryBuilder> ConstructDistinctValuesByFieldIdQueryAsync(
			DataSource dataSource,
			DataSetField targetDataSetField,
			int applicationId,
			List<DataFilterGroup> dataFilters,
			List<DataFilterGroup> rlsFilters,
			int limit,
			int offset,
			IEnumerable<DataConfigItem>? sortConfigData = null,
			bool isSubquery = false,
			string? cteAlias = null,
			CancellationToken cToken = default);

	Task<QueryBuilder> ConstructCommonQueryAsync(CommonQueryDataDTO commonQueryData);
}
