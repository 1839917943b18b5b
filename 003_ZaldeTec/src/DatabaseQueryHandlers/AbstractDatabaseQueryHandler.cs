/*
 * Turns dashboard configuration into SQL clause text for a query handler: LIMIT/OFFSET, WHERE
 * conditions from filter groups and SQL-code subqueries, ORDER BY, GROUP BY (pivot tables get
 * GROUPING SETS), and NULL-tolerant join conditions. Every identifier is quoted through
 * ExpressionBuilder, so a derived handler that replaces ExpressionBuilder changes quoting in every
 * clause built here. Dialect-specific pieces come from abstract members and virtual hooks
 * (GetSortNullsPart, GetCoalesceCastConvertation, DefaultFromPart), which the shared builders
 * call. In Model mode a field is referenced as ds{dataSetId}_{fieldId}; in Table mode it is
 * referenced by its column alias.
 */
using ZaldeTec.Core.Extensions;
using System.Collections;
using System.Text;
using ZaldeTec.Core;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryConstructors;
using ZaldeTec.QueryConstructors.Implementation;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.DatabaseQueryHandlers;

/// <summary>
/// Derived handlers supply filter expressions and box/emissions queries for their DBMS, while the
/// clause builders below are shared across them.
/// </summary>
public abstract class AbstractDatabaseQueryHandler : IDatabaseQueryHandler, IQueryPartsHandler
{
    public abstract DataSourceType Type { get; }
    public abstract string DbmsName { get; }

    public abstract string GetFilterExpression(int fieldId, FilterType filterType, List<string> values,
        string columnAlias, DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode);

    public abstract QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure,
        string dashboardItemQueryAlias, double mustache);

    public abstract QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dimensionAlias,
        string dashboardItemQueryAlias, double mustache);

    public abstract QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias,
        string subDimensionAlias, string dashboardItemQueryAlias);

    public abstract QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias,
        string dashboardItemQueryAlias);

    protected ICultureService CultureService { get; private set; }
    protected DataHandlerSettings Settings { get; private set; }

    /// <summary>
    /// QuoteIdentifier and all field references in this class go through this builder.
    /// </summary>
    public virtual SqlExpressionBuilder ExpressionBuilder { get; } = new SqlExpressionBuilder();

    protected AbstractDatabaseQueryHandler(ICultureService cultureService,
        DataHandlerSettings settings)
    {
        CultureService = cultureService;
        Settings = settings;
    }

    /// <summary>
    /// Both flags default to false; a derived handler overrides them to change how its queries are
    /// assembled.
    /// </summary>
    public virtual bool AlwaysWrapQueriesWhenLimitPartIsAdded => false;
    public virtual bool DoNotUseCtes => false;

    /// <summary>
    /// Read only by DefaultOrderByPart; an empty value leaves its subquery as a bare SELECT 0.
    /// </summary>
    protected virtual string DefaultFromPart => string.Empty;

    /// <summary>
    /// Non-positive or null values are omitted, for example limit 10 with offset 20 gives "LIMIT 10
    /// OFFSET 20", and no limit with offset 5 gives " OFFSET 5", which TrimStart turns into "OFFSET
    /// 5"; both absent yields an empty string.
    /// </summary>
    public virtual string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
    {
        var sql = string.Empty;

        if (limit.HasValue && limit.Value > 0)
        {
            sql += $"LIMIT {limit}";
        }

        if (offset is > 0)
        {
            sql += $" OFFSET {offset}";
        }

        return sql.TrimStart();
    }

    /// <summary>
    /// The constructor is prepared before it is returned, so callers receive one whose data and
    /// applicability checks have already run.
    /// </summary>
    public virtual async Task<AbstractQueryConstructor> GetQueryConstructorAsync(
        QueryConstructorDataDTO queryConstructorData)
    {
        var queryConstructor = new StandardQueryConstructor(queryConstructorData);
        await queryConstructor.PrepareDataAndCheckApplicabilityAsync();
        return queryConstructor;
    }

    /// <summary>
    /// Fields become a NOT IN exclusion and MainDimensionFields become an IN restriction, joined by
    /// AND; when both lists are null or empty the result is an empty string.
    /// </summary>
    public virtual string GetFilterForSqlCode(FilterBySqlCode filterBySqlCode, QueryConstructionMode mode,
        List<DataSetFieldDTO> relatedDataSetFields)
    {
        List<string> sqlCodeExpressions = [];
        if (filterBySqlCode.Fields is { Count: > 0 })
        {
            sqlCodeExpressions.Add(GetFilterForSqlCodeExpression(
                filterBySqlCode.Fields,
                filterBySqlCode.FromPart,
                "NOT IN",
                mode,
                relatedDataSetFields));
        }

        if (filterBySqlCode.MainDimensionFields is { Count: > 0 })
        {
            sqlCodeExpressions.Add(GetFilterForSqlCodeExpression(
                filterBySqlCode.MainDimensionFields,
                filterBySqlCode.MainDimensionFromPart,
                "IN",
                mode,
                relatedDataSetFields));
        }

        return string.Join($" AND ", sqlCodeExpressions);
    }

    /// <summary>
    /// Builds a tuple comparison such as (colA,colB) NOT IN (SELECT aliasA,aliasB FROM ...), with
    /// both column lists taken from fieldInfo in the same order so their counts match; First throws
    /// if a field id is missing from relatedDataSetFields, and in Model mode field 7 of data set 3
    /// becomes ds3_7.
    /// </summary>
    private string GetFilterForSqlCodeExpression(
        List<FieldInfo> fieldInfo,
        string fromPart,
        string relation,
        QueryConstructionMode mode,
        List<DataSetFieldDTO> relatedDataSetFields)
    {
        string columnString;
        if (mode == QueryConstructionMode.Model)
        {
            var modelFieldIdentifiers = fieldInfo
                .Select(field => $"ds{relatedDataSetFields.First(f => f.Id == field.Id).DataSetId}_{field.Id}");

            columnString = string.Join(",", modelFieldIdentifiers.Select(identifier => ExpressionBuilder.Field(identifier)));
        }
        else
        {
            var aliases = fieldInfo
                .Select(field => relatedDataSetFields
                    .First(f => f.Id == field.Id).ColumnAlias);

            columnString = string.Join(",", aliases.Select(identifier => ExpressionBuilder.Field(identifier)));
        }

        // fromPart is inserted directly after the column list, so it must carry its own FROM
        // keyword.
        var tableString = string.Join(",", fieldInfo.Select(s => ExpressionBuilder.Field(s.Alias)));
        var subQueryColumns = $"SELECT {tableString} {fromPart}";

        return $"({columnString}) {relation} ({subQueryColumns})";
    }

    /// <summary>
    /// Only Asc or Desc entries produce ordering; field entries and formula entries are handled
    /// separately, and the result starts with a space (" ORDER BY ...") or is empty when nothing
    /// qualifies.
    /// </summary>
    public virtual string GetQueryOrderPart(List<DataConfigItem> sortConfigData,
        IEnumerable<DataSetFieldDTO> relatedDataSetFields, QueryConstructionMode queryConstructionMode,
        GraphType? graphType)
    {
        var sortedConfigs = sortConfigData.Where(w => w.Properties.SortType is ConfigSortType.Asc or ConfigSortType.Desc);

        List<string> orderArguments = [];

        foreach (var item in sortedConfigs)
        {
            // A missing Type is treated as a plain field; First throws when the id is not among
            // relatedDataSetFields.
            if (item.Properties.Type is null or ConfigValueType.field)
            {
                var relatedDataSetField = relatedDataSetFields.First(f => f.Id == item.Properties.Id);
                // Table mode refers to the column through the innerModelQuery alias, while Model
                // mode uses the ds{dataSetId}_{fieldId} name.
                var argument = queryConstructionMode == QueryConstructionMode.Model
                    ? ExpressionBuilder.Field($"ds{relatedDataSetField.DataSetId}_{item.Properties.Id}")
                    : QuoteIdentifier("innerModelQuery") + "." +
                      QuoteIdentifier(relatedDataSetField.ColumnAlias);

                // The pivot category conversion wraps the reference before the direction is
                // appended, unless the item opts out.
                if (graphType == GraphType.pivot_table && !item.Properties.SkipPivotTableCategoryStringCast)
                {
                    argument = ExpressionBuilder.GetSelectElementForPivotTableCategory(argument);
                }

                orderArguments.Add(argument + " " +
                                   GetSortOrderPart(item.Properties.SortType ?? ConfigSortType.Asc));
            }
            else if (item.Properties.Type == ConfigValueType.formula && item.Properties.FieldIds is { Length: > 0 })
            {
                // Reached only for formulas with at least one field id; each id's placeholder
                // pattern is replaced by a quoted reference for the current mode, and any other
                // mode keeps the formula text unchanged.
                var formula = item.Properties.Formula;

                if (queryConstructionMode == QueryConstructionMode.Table)
                {
                    foreach (var fieldId in item.Properties.FieldIds)
                    {
                        var relatedDataSetField = relatedDataSetFields.First(f => f.Id == fieldId);
                        var replaceWith = QuoteIdentifier("innerModelQuery") + "." +
                                          QuoteIdentifier(relatedDataSetField.ColumnAlias);
                        formula = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), replaceWith);
                    }
                }
                else if (queryConstructionMode == QueryConstructionMode.Model)
                {
                    foreach (var fieldId in item.Properties.FieldIds)
                    {
                        var dataSetId = relatedDataSetFields.First(x => x.Id == fieldId).DataSetId;
                        formula = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                            ExpressionBuilder.Field($"ds{dataSetId}_{fieldId}"));
                    }
                }

                // Direction here comes from ExpressionBuilder.GetSortOrderPart rather than this
                // class's GetSortOrderPart, so the GetSortNullsPart hook is not consulted for
                // formula entries.
                orderArguments.Add(formula + " " + ExpressionBuilder.GetSortOrderPart(item.Properties.SortType ?? ConfigSortType.Asc));
            }
        }

        return orderArguments.Count <= 0 ? "" : $" ORDER BY {string.Join(", ", orderArguments)}";
    }

    /// <summary>
    /// Hook for a NULLS FIRST/LAST suffix; the empty default is removed by the TrimEnd in
    /// GetSortOrderPart.
    /// </summary>
    public virtual string GetSortNullsPart(ConfigSortType sortType)
    {
        return string.Empty;
    }

    /// <summary>
    /// Both sides of the CoalesceCast comparison pass through this conversion, so a derived handler
    /// can change the string cast for its dialect.
    /// </summary>
    protected virtual string GetCoalesceCastConvertation(string field)
    {
        return ExpressionBuilder.CastToString(field);
    }

    /// <summary>
    /// Adds one equality condition to joins; NULLs on each side are replaced by a sentinel such as
    /// '5__NULL' for key 5, so two NULLs compare equal only when subQueryDimension.Key equals the
    /// dimension's Id.
    /// </summary>
    public virtual void CoalesceCast(CTEBuilder cte, KeyValuePair<int, string> subQueryDimension, DataConfigItem dimension,
        List<string> joins, GraphType? graphType, string queryName)
    {
        joins.Add($"COALESCE({GetCoalesceCastConvertation(QuoteIdentifier(cte.CteAlias) + "." + QuoteIdentifier(subQueryDimension.Value))},\n'{subQueryDimension.Key}__NULL') =\nCOALESCE({GetCoalesceCastConvertation(QuoteIdentifier(queryName) + "." + QuoteIdentifier(dimension.Properties.Title))},\n'{dimension.Properties.Id}__NULL')");
    }

    public string QuoteIdentifier(string identifier)
    {
        return ExpressionBuilder.Field(identifier);
    }

    /// <summary>
    /// With an empty DefaultFromPart this yields "ORDER BY (SELECT 0)", a constant ordering that
    /// supplies an ORDER BY clause without sorting on any column; TrimEnd drops the trailing space.
    /// </summary>
    public string DefaultOrderByPart
    {
        get
        {
            var defaultOrderingBody = ("SELECT 0 " + DefaultFromPart).TrimEnd();
            return $"ORDER BY ({defaultOrderingBody})";
        }
    }

    /// <summary>
    /// Any type other than Asc maps to Desc; the nulls part defaults to the main direction, and
    /// TrimEnd removes the separator when that part is empty, so Desc gives "Desc".
    /// </summary>
    public string GetSortOrderPart(ConfigSortType sortType, ConfigSortType? nullSortType = null)
    {
        var order = sortType == ConfigSortType.Asc
            ? "Asc"
            : "Desc";
        var nullsOrder = GetSortNullsPart(nullSortType ?? sortType);
        return (order + " " + nullsOrder).TrimEnd();
    }

    /// <summary>
    /// Pivot tables treat missing config keys as empty lists and always return a GROUPING SETS
    /// clause, which reduces to GROUPING SETS (()) when all three are empty; other graphs collect
    /// groupings in GetGroupDataTypes order and return an empty string when none exist.
    /// </summary>
    public string GetQueryGroupPart(Dictionary<string, DataConfig> dataConfigs,
        Dictionary<string, string> selectArguments, GraphType? graphType = null)
    {
        if (graphType is GraphType.pivot_table)
        {
            var columns = dataConfigs.ContainsKey("columns")
                ? GetGroupByElements(dataConfigs["columns"], selectArguments)
                : new List<string>();

            var rows = dataConfigs.ContainsKey("rows")
                ? GetGroupByElements(dataConfigs["rows"], selectArguments)
                : new List<string>();

            var aggrPivotGroupings = dataConfigs.ContainsKey("aggr_pivot_groupings")
                ? GetGroupByElements(dataConfigs["aggr_pivot_groupings"], selectArguments)
                : new List<string>();

            var groupingSets = GetPivotTableGroupingCombinations(columns, rows, aggrPivotGroupings);

            var groupByResult = new List<string>();

            foreach (var item in groupingSets)
            {
                groupByResult.Add("(" + string.Join(", ", item) + ")");
            }

            var groupByArgs = string.Join(", ", groupByResult);

            return $" GROUP BY GROUPING SETS ({groupByArgs})";
        }
        else
        {
            var allGroupingArguments = new List<string>();
            var groupDataTypes = GetGroupDataTypes();

            foreach (var groupDataType in groupDataTypes)
            {
                if (dataConfigs.TryGetValue(groupDataType, out var dataConfig))
                {
                    allGroupingArguments.AddRange(GetGroupByElements(dataConfig, selectArguments));
                }
            }

            if (allGroupingArguments.Count > 0)
            {
                var joinedArguments = string.Join(", ", allGroupingArguments);

                return " GROUP BY " + joinedArguments;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Each item is looked up by Title, so the GROUP BY repeats the select expression text, and a
    /// title absent from selectArguments throws KeyNotFoundException.
    /// </summary>
    protected List<string> GetGroupByElements(DataConfig dataConfig, Dictionary<string, string> selectArguments)
    {
        return dataConfig.Data.Select(item => selectArguments[item.Properties.Title]).ToList();
    }

    /// <summary>
    /// Columns yield every prefix from full to empty (n+1 sets), and rows do the same; each row set
    /// is crossed with each column set, row items first. With columns [a,b] and rows [r] this gives
    /// [r,a,b], [r,a], [r], [a,b], [a], [].
    /// </summary>
    public List<List<string>> GetPivotTableGroupingCombinations(List<string> columns, List<string> rows,
        List<string> aggrPivotGroupings)
    {
        var columnSets = new List<List<string>>();
        var rowSets = new List<List<string>>();
        var groupingSets = new List<List<string>>();

        var workingSet = new List<string>();
        workingSet.AddRange(columns);
        // A copy is stored because workingSet keeps shrinking through RemoveAt.
        columnSets.Add(new List<string>(workingSet));

        for (var i = columns.Count - 1; i >= 0; i--)
        {
            workingSet.RemoveAt(i);
            columnSets.Add(new List<string>(workingSet));
        }

        workingSet.Clear();

        workingSet.AddRange(rows);
        rowSets.Add(new List<string>(workingSet));

        for (var i = rows.Count - 1; i >= 0; i--)
        {
            workingSet.RemoveAt(i);
            rowSets.Add(new List<string>(workingSet));
        }

        foreach (var rowSet in rowSets)
        {
            foreach (var columnSet in columnSets)
            {
                var set = new List<string>(rowSet);
                set.AddRange(columnSet);
                groupingSets.Add(new List<string>(set));
            }
        }

        // Aggregation groupings are appended to every set; entries that also appear in columns or
        // rows are rewritten as COALESCE(x, null) in the caller's list, so their text differs from
        // the plain column already in the set.
        if (aggrPivotGroupings is { Count: > 0 })
        {
            var usedItems = aggrPivotGroupings.Where(w => columns.Any(a => a == w)
                                                          || rows.Any(a => a == w)).ToArray();
            if (usedItems.Any())
            {
                foreach (var usedItem in usedItems)
                {
                    var index = aggrPivotGroupings.IndexOf(usedItem);
                    aggrPivotGroupings[index] = "COALESCE(" + aggrPivotGroupings[index] + ", null)";
                }
            }

            foreach (var set in groupingSets)
            {
                set.AddRange(aggrPivotGroupings);
            }
        }

        return groupingSets;
    }

    /// <summary>
    /// This order fixes the order of arguments in the non-pivot GROUP BY.
    /// </summary>
    protected List<string> GetGroupDataTypes()
    {
        return new List<string>
        {
            "categories", "series", "columns", "categories_x", "categories_y", "rows", "longitudes", "latitudes",
            "labels", "from", "to"
        };
    }

    /// <summary>
    /// Row-level security filters and data filters are built as separate parenthesised groups and
    /// ANDed; selectArguments applies only to the data filters, and null is returned when neither
    /// yields a condition.
    /// </summary>
    public string GetQueryFilterPart(List<DataFilterGroup> dataFilters, List<DataFilterGroup> rlsFilters,
        IEnumerable<EtlTableField> relatedDataSetFields, QueryConstructionMode filterMode,
        Dictionary<string, string> selectArguments = null)
    {
        var filtersConditions = new[]
            {
                GetFilterGroup(rlsFilters, relatedDataSetFields, filterMode, null),
                GetFilterGroup(dataFilters, relatedDataSetFields, filterMode, selectArguments)
            }
            .Where(x => !string.IsNullOrEmpty(x))
            .ToArray();

        if (!filtersConditions.Any())
        {
            return null;
        }

        return $"WHERE {string.Join(" AND ", filtersConditions)}";
    }

    /// <summary>
    /// Skips empty groups, deleted filters, isnull/notnull filters whose value list is null or
    /// empty, and filters whose field is not found; returns null rather than an empty string when
    /// nothing remains.
    /// </summary>
    private string GetFilterGroup(List<DataFilterGroup> filters, IEnumerable<EtlTableField> relatedDataSetFields,
        QueryConstructionMode filterMode, Dictionary<string, string> selectArguments = null)
    {
        StringBuilder filtersExpressionMultyGroup = new();
        if (filters is not null)
        {
            foreach (var group in filters)
            {
                if (group.DataFilters.Count == 0) continue;

                var groupFiltersCollection = new List<string>();

                foreach (var filter in group.DataFilters)
                {
                    if (filter.Properties.IsDeleted is true)
                    {
                        continue;
                    }

                    if (filter.Properties.FilterType is FilterType.isnull or FilterType.@notnull &&
                        (filter.Properties.Values is null || filter.Properties.Values.Count == 0))
                    {
                        continue;
                    }

                    // When selectArguments holds an entry for the alias, the identifier is that
                    // value with its first and last characters removed, for example "\"x\""
                    // becomes x.
                    var field = relatedDataSetFields.FirstOrDefault(f => f.Id == filter.Properties.Id);
                    if (field == null) continue;

                    // Adjust identifier according to whether the expression is for the main query or a subquery.
                    var identifier = selectArguments is not null &&
                                     selectArguments.TryGetValue(field.ColumnAlias, out var selectArgument)
                        ? selectArgument[1..^1]
                        : field.ColumnAlias;

                    // Construct the filter expression with the appropriate identifier.
                    var filterExpression = GetFilterExpression(field.Id, filter.Properties.FilterType.Value,
                        filter.Properties.Values, identifier, field.DataType, field.EtlTableId, filterMode);

                    // The first kept filter in a group gets no connector; later ones are prefixed
                    // with their Join name upper-cased (And becomes AND), and a later filter
                    // without Join is joined only by a space.
                    if (filter.Properties.Join.HasValue && groupFiltersCollection.Count > 0)
                    {
                        filterExpression = filter.Properties.Join.ToString()?.ToUpper() + " " + filterExpression;
                    }

                    groupFiltersCollection.Add(filterExpression);
                }

                if (groupFiltersCollection.Count == 0) continue;

                // The group join type is inserted as its enum name without upper-casing and is
                // ignored for the first emitted group.
                var groupJoinType = group.JoinType.HasValue && filtersExpressionMultyGroup.Length != 0
                    ? $" {group.JoinType} "
                    : string.Empty;

                filtersExpressionMultyGroup.Append($"{groupJoinType}({string.Join(" ", groupFiltersCollection)})");
            }
        }

        // The outer parentheses keep the combined groups together when this result is ANDed with
        // the other filter group.
        return filtersExpressionMultyGroup.Length > 0 ? $"({filtersExpressionMultyGroup})" : null;
    }

    /// <summary>
    /// Each name is double-quoted with embedded quotes doubled, so a"b becomes "a""b" and a null
    /// name becomes ""; the original query is wrapped as the innerQuery subquery.
    /// </summary>
    public string ConstructQueryWithColumnNames(string originalQuery, IEnumerable<string> columnNames)
    {
        return
            $"SELECT {string.Join(", ", columnNames.Select(s => "\"" + s?.Replace("\"", "\"\"") + "\""))} FROM ({originalQuery}) AS innerQuery";
    }
}
