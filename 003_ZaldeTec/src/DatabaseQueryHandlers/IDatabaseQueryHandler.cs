/*
 * Declares the per-dialect query handler, which adds filter, grouping, ordering and sort-direction
 * fragments, pivot grouping combinations, box and emissions queries, and the rewriting of an
 * existing query with given column names. Members return either a SQL fragment string or a
 * QueryBuilder; the exceptions are GetQueryConstructorAsync, which yields a constructor
 * asynchronously, GetPivotTableGroupingCombinations, which yields nested string lists, and
 * CoalesceCast.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryConstructors;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.DatabaseQueryHandlers;

/// <summary>
/// Any implementation must also supply everything in IQueryPartsHandler, such as identifier
/// quoting, the limit/offset part and the DBMS name.
/// </summary>
public interface IDatabaseQueryHandler : IQueryPartsHandler
{
    Task<AbstractQueryConstructor> GetQueryConstructorAsync(
        QueryConstructorDataDTO queryConstructorData
    );

    string GetFilterExpression(
        int fieldId,
        FilterType filterType,
        List<string> values,
        string columnAlias,
        DataSetFieldDataType dataType,
        int dsId,
        QueryConstructionMode filterMode
    );

    string GetFilterForSqlCode(
        FilterBySqlCode filterBySqlCode,
        QueryConstructionMode mode,
        List<DataSetFieldDTO> relatedDataSetFields
    );

    string GetQueryGroupPart(
        Dictionary<string, DataConfig> dataConfigs,
        Dictionary<string, string> selectArguments,
        GraphType? graphType = null
    );

    string GetQueryOrderPart(
        List<DataConfigItem> sortConfigData,
        IEnumerable<DataSetFieldDTO> relatedDataSetFields,
        QueryConstructionMode queryConstructionMode,
        GraphType? graphType
    );

    /// <summary>
    /// nullSortType is optional; when left null the caller gives no separate ordering for nulls.
    /// </summary>
    string GetSortOrderPart(ConfigSortType sortType, ConfigSortType? nullSortType = null);

    List<List<string>> GetPivotTableGroupingCombinations(
        List<string> columns,
        List<string> rows,
        List<string> aggrPivotGroupings
    );

    /// <summary>
    /// Returns void, so whatever it does can only show through the CTEBuilder and the joins list it
    /// receives.
    /// </summary>
    void CoalesceCast(
        CTEBuilder cte,
        KeyValuePair<int, string> subQueryDimension,
        DataConfigItem dimension,
        List<string> joins,
        GraphType? graphType,
        string queryName
    );

    /// <summary>
    /// Two overloads: the second adds a dimensionAlias before the query alias; both take the same
    /// double named mustache.
    /// </summary>
    QueryBuilder ConstructBoxQuery(
        DataConfigItemProperties measure,
        string dashboardItemQueryAlias,
        double mustache
    );

    QueryBuilder ConstructBoxQuery(
        DataConfigItemProperties measure,
        string dimensionAlias,
        string dashboardItemQueryAlias,
        double mustache
    );

    /// <summary>
    /// The overloads differ only in whether a subDimensionAlias is passed after dimensionAlias.
    /// </summary>
    QueryBuilder ConstructEmissionsQuery(
        DataConfigItemProperties measure,
        string dimensionAlias,
        string subDimensionAlias,
        string dashboardItemQueryAlias
    );

    QueryBuilder ConstructEmissionsQuery(
        DataConfigItemProperties measure,
        string dimensionAlias,
        string dashboardItemQueryAlias
    );

    /// <summary>
    /// Takes data filters and RLS filters as separate lists of filter groups; selectArguments is
    /// optional and defaults to null.
    /// </summary>
    string GetQueryFilterPart(
        List<DataFilterGroup> dataFilters,
        List<DataFilterGroup> rlsFilters,
        IEnumerable<EtlTableField> relatedDataSetFields,
        QueryConstructionMode filterMode,
        Dictionary<string, string> selectArguments = null
    );

    string ConstructQueryWithColumnNames(string originalQuery, IEnumerable<string> columnNames);
}
