/*
 * Generates SQL Server (T-SQL) fragments for the shared query-building pipeline: paging clauses,
 * ORDER BY lists, EXISTS filters built from SQL code, per-field filter predicates, and the
 * box-plot and outlier queries behind statistical charts. QueryConstructionMode decides how a
 * field is addressed. In Model mode it uses a synthesized alias ds{DataSetId}_{FieldId}; otherwise
 * it uses the column name or the alias it was given. Lookups into relatedDataSetFields throw when
 * an id is missing. The statistical methods return QueryBuilder objects rather than strings:
 * ConstructBoxQuery nests a percentile query inside an outer query that clamps the whiskers, and
 * ConstructEmissionsQuery reads a relation named BoxQuery whose Min and Max columns match what
 * ConstructBoxQuery emits. Both families turn date measures into seconds since 1970-01-01, so
 * limits and compared values share one unit.
 */
using System.Globalization;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.DatabaseQueryHandlers.Implementation;

/// <summary>
/// SQL Server dialect of AbstractDatabaseQueryHandler; the base receives the culture service and
/// settings, and this class supplies the T-SQL specific clauses and statistical queries.
/// </summary>
public class MSSQLDatabaseQueryHandler : AbstractDatabaseQueryHandler
{
    /// <summary>
    /// Quotes aliases and builds casts for the statistical queries; GetFilterExpression creates its
    /// own MsSqlExpressionBuilder instead of using this instance.
    /// </summary>
    public override SqlExpressionBuilder ExpressionBuilder { get; } = new
        MsSqlExpressionBuilder();

    public MSSQLDatabaseQueryHandler(ICultureService cultureService,
        DataHandlerSettings settings) : base(cultureService, settings)
    {
    }

    public override DataSourceType Type => DataSourceType.MSSQL;
    public override string DbmsName => "MS SQL Server";

    /// <summary>
    /// https://www.sqlservertutorial.net/sql-server-basics/sql-server-offset-fetch/
    /// https://learnsql.com/blog/mssql-fetch-offset/
    /// </summary>
    /// <param name="limit"></param>
    /// <param name="offset"></param>
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
    {
        // Builds the paging tail. Example: limit 10, offset null and a query that already has an
        // ORDER BY give "OFFSET 0 ROWS FETCH NEXT 10 ROWS ONLY"; a limit that is null, zero or
        // negative leaves out FETCH, so every row after the offset is returned.
        var result = string.Empty;

        // T-SQL only accepts OFFSET after an ORDER BY clause, so DefaultOrderByPart is put in
        // front when the query has none.
        if (string.IsNullOrEmpty(query.OrderByPart))
        {
            result += DefaultOrderByPart;
        }

        // A null offset becomes 0, so OFFSET is always written and FETCH always has the OFFSET
        // clause it must follow.
        result += $" OFFSET {offset ?? 0} ROWS";

        if (limit is > 0)
        {
            result += $" FETCH NEXT {limit} ROWS ONLY";
        }

        // Removes the leading space that remains when no default ORDER BY was prepended.
        return result.TrimStart();
    }

    public override string GetFilterForSqlCode(FilterBySqlCode filterBySqlCode,
        QueryConstructionMode mode, List<DataSetFieldDTO> relatedDataSetFields)
    {
        // Fields produce a NOT EXISTS test and MainDimensionFields an EXISTS test, joined with
        // AND; when both lists are null or empty the result is an empty string.
        List<string> filters = new List<string>();

        if (filterBySqlCode.Fields is { Count: > 0 })
        {
            filters.Add(GetFilterForSqlCodeExpression(filterBySqlCode.Fields,
                filterBySqlCode.FromPart, "NOT EXISTS", mode, relatedDataSetFields));
        }

        if (filterBySqlCode.MainDimensionFields is { Count: > 0 })
        {
            filters.Add(GetFilterForSqlCodeExpression(filterBySqlCode.MainDimensionFields,
                filterBySqlCode.MainDimensionFromPart, "EXISTS", mode,
                relatedDataSetFields));
        }

        return string.Join(" AND ", filters);
    }

    /// <summary>
    /// Builds a correlated subquery of the form " RELATION (SELECT 1 fromPart WHERE a = b AND
    /// ...)", one equality per field. fromPart is inserted verbatim, so it must carry its own FROM
    /// keyword, and the result starts with a space.
    /// </summary>
    private string GetFilterForSqlCodeExpression(List<FieldInfo> fieldInfo,
        string fromPart, string relation, QueryConstructionMode mode,
        List<DataSetFieldDTO> relatedDataSetFields)
    {
        var innerModelPart = new List<string>();
        // In Model mode the left side is the synthesized alias; for example field 7 of data set 3
        // with alias Sales gives ds3_7 = Sales, both parts passed through QuoteIdentifier. First
        // throws InvalidOperationException when a field id is absent from relatedDataSetFields.
        if (mode == QueryConstructionMode.Model)
        {
            var aliases = fieldInfo.Select(
                @field => QuoteIdentifier($"ds{relatedDataSetFields.First(f => f.Id == field.Id).DataSetId}_{field.Id}") + " = " +
                          QuoteIdentifier(field.Alias));

            innerModelPart.AddRange(aliases);
        }
        else
        {
            // Outside Model mode each alias is qualified with innerModelQuery on the left and left
            // unqualified on the right.
            innerModelPart.AddRange(fieldInfo.Select(@field =>
                QuoteIdentifier("innerModelQuery") + "." + QuoteIdentifier(@field.Alias) + " = " +
                QuoteIdentifier(field.Alias)));
        }

        return
            $" {relation} (SELECT 1 {fromPart} {nameof(SqlCodeSections.WHERE)} {string.Join(" AND ", innerModelPart)})";
    }

    #region Query part constructors

    /// <summary>
    /// Only items sorted Asc or Desc contribute. Each becomes "name Asc" or "name Desc" because the
    /// enum is written by its name. The list comes back as " ORDER BY a, b" with a leading space,
    /// or as an empty string when no item qualifies.
    /// </summary>
    public override string GetQueryOrderPart(List<DataConfigItem> sortConfigData,
        IEnumerable<DataSetFieldDTO> relatedDataSetFields, QueryConstructionMode queryConstructionMode, GraphType? graphType)
    {
        var s = sortConfigData.Where(w => w.Properties.SortType == ConfigSortType.Asc ||
                                          w.Properties.SortType == ConfigSortType.Desc);
        var sortConfigs = new List<string>();
        foreach (var item in s)
        {
            // Either the item or its properties may mark it as a field. Model mode orders by
            // ds{DataSetId}_{Id}, other modes by the column name, and an unknown id makes First
            // throw.
            if (item.Properties.Type == ConfigValueType.field || item.Type == ConfigValueType.field)
            {
                var field = relatedDataSetFields.First(f => f.Id == item.Properties.Id);
                var name = queryConstructionMode switch
                {
                    QueryConstructionMode.Model =>
                        $"ds{field.DataSetId}_{item.Properties.Id}",
                    _ => field.ColumnName
                };

                sortConfigs.Add($"{QuoteIdentifier(name)} {item.Properties.SortType}");
            }

            if (item.Properties.Type == ConfigValueType.formula ||
                item.Type == ConfigValueType.formula)
            {
                // Formulas without field ids are skipped. Each placeholder from
                // NamingHelper.GetFieldIdInFormulaPattern is replaced with the double-quoted
                // column name in Table mode, or with "ds{dsId}_{fieldId}" in Model mode. In any
                // other mode the formula is used unchanged.
                if (item.Properties.FieldIds != null && item.Properties.FieldIds.Length > 0)
                {
                    var formula = item.Properties.Formula;
                    if (queryConstructionMode == QueryConstructionMode.Table)
                    {
                        foreach (var fieldId in item.Properties.FieldIds)
                        {
                            var name = relatedDataSetFields.First(f => f.Id == fieldId);
                            formula = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                "\"" + name.ColumnName + "\"");
                        }
                    }
                    else if (queryConstructionMode == QueryConstructionMode.Model)
                    {
                        foreach (var fieldId in item.Properties.FieldIds)
                        {
                            var dsId = relatedDataSetFields.First(x => x.Id == fieldId).DataSetId;
                           
                            formula = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                $"\"ds{dsId}_{fieldId}\"");
                        }
                    }

                    sortConfigs.Add($"{formula} {item.Properties.SortType}");
                }
            }
        }

        return sortConfigs.Count > 0 ? $" ORDER BY {string.Join(", ", sortConfigs)}" : "";
    }

    #endregion

    #region Statistical query part constructors

    /// <summary>
    /// Gives the base class the string cast of a field by delegating to the expression builder.
    /// </summary>
    protected override string GetCoalesceCastConvertation(string field)
    {
        return ExpressionBuilder.CastToString(field);
    }

    /// <summary>
    /// Whole-data box plot: an inner query computes quartiles and whisker limits over all rows, and
    /// an outer query reads it as BoxQueryInner and clamps the whiskers into Min and Max.
    /// </summary>
    public override QueryBuilder ConstructBoxQuery(
        DataConfigItemProperties measure, string dashboardItemQueryAlias, double mustache)
    {
        var boxQueryBuilder = new QueryBuilder(this);

        // Aliases are wrapped by ExpressionBuilder.Field here, so callers pass bare names.
        dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

        string measureValueAlias;
        string orderMeasureValue;
        // Date measures are ordered as seconds since 1970-01-01, read from a Casted column of the
        // ConvertedQuery subquery built below; other measures are read straight from the dashboard
        // item query.
        if (measure.IsDate())
        {
            measureValueAlias = ExpressionBuilder.Field(measure.Title + "Casted");
            orderMeasureValue = QuoteIdentifier("ConvertedQuery") + "." + measureValueAlias;
        }
        else
        {
            measureValueAlias = ExpressionBuilder.Field(measure.Title);
            orderMeasureValue = dashboardItemQueryAlias + "." + measureValueAlias;
        }


        // percentile_disc returns an actual value from the ordered set. With OVER () the window is
        // the whole input, so every row carries the same five values.
        var p50 =
            $"percentile_disc(0.5) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER ()";
        var p25 =
            $"percentile_disc(0.25) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER ()";
        var p75 =
            $"percentile_disc(0.75) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER ()";
        var p0 =
            $"percentile_disc(0) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER ()";
        var p100 =
            $"percentile_disc(1) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER ()";


        boxQueryBuilder.AddSelectElement(p50, ExpressionBuilder.Field("Median"));
        boxQueryBuilder.AddSelectElement(p25, ExpressionBuilder.Field("Q1"));
        boxQueryBuilder.AddSelectElement(p75, ExpressionBuilder.Field("Q3"));
        boxQueryBuilder.AddSelectElement(p0, ExpressionBuilder.Field("Q0"));
        boxQueryBuilder.AddSelectElement(p100, ExpressionBuilder.Field("Q4"));


        var iqrCalculated = $"({p75} - {p25})";

        // mustache scales the interquartile range. It is printed with en-US culture so the SQL
        // always gets a decimal point, e.g. 1.5 and not 1,5. Example: Q1 10, Q3 20 and mustache
        // 1.5 give IQR 10, Q0IQR -5 and Q4IQR 35.
        var point0IQR = $"({p25} - {mustache.ToString(new CultureInfo("en-US"))} * {iqrCalculated})";
        boxQueryBuilder.AddSelectElement(point0IQR, ExpressionBuilder.Field("Q0IQR"));

        var point4IQR = $"({p75} + {mustache.ToString(new CultureInfo("en-US"))} * {iqrCalculated})";
        boxQueryBuilder.AddSelectElement(point4IQR,
            ExpressionBuilder.Field("Q4IQR"));


        if (measure.IsDate())
        {
            // The subquery keeps all source columns and adds the epoch-seconds column under the
            // name used in the percentile ORDER BY.
            var dateDiffExpr = string.Format("datediff(second, '1970-01-01', {0})",
                dashboardItemQueryAlias + "." + measure.Title);
            boxQueryBuilder.FromPart =
                $"{nameof(SqlCodeSections.FROM)} (SELECT *, {dateDiffExpr} {nameof(SqlCodeSections.AS)} {measureValueAlias} {nameof(SqlCodeSections.FROM)} {dashboardItemQueryAlias})" +
                $" {nameof(SqlCodeSections.AS)} {QuoteIdentifier("ConvertedQuery")}";
        }
        else
        {
            boxQueryBuilder.FromPart = $"FROM {dashboardItemQueryAlias}";
        }

        var statisticalQueryBuilder = new QueryBuilder(this);

        statisticalQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Median"), null);
        statisticalQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Q1"), null);
        statisticalQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Q3"), null);
        // Min is the larger of Q0IQR and the true minimum Q0; Max is the smaller of Q4IQR and the
        // true maximum Q4; so whiskers never reach past the data. With the numbers above, Q0 2 and
        // Q4 50 give Min 2 and Max 35.
        statisticalQueryBuilder.AddSelectElement(
            $"({nameof(SqlCodeSections.CASE)} {nameof(SqlCodeSections.WHEN)} \"BoxQueryInner\".\"Q0IQR\" > \"BoxQueryInner\".\"Q0\" {nameof(SqlCodeSections.THEN)} \"BoxQueryInner\".\"Q0IQR\" {nameof(SqlCodeSections.ELSE)} \"BoxQueryInner\".\"Q0\" {nameof(SqlCodeSections.END)})",
            ExpressionBuilder.Field("Min"));

        statisticalQueryBuilder.AddSelectElement(
            $"({nameof(SqlCodeSections.CASE)} {nameof(SqlCodeSections.WHEN)} \"BoxQueryInner\".\"Q4IQR\" > \"BoxQueryInner\".\"Q4\" {nameof(SqlCodeSections.THEN)} \"BoxQueryInner\".\"Q4\" {nameof(SqlCodeSections.ELSE)} \"BoxQueryInner\".\"Q4IQR\" {nameof(SqlCodeSections.END)})",
            ExpressionBuilder.Field("Max"));

        // The inner query's full SQL text becomes a derived table aliased BoxQueryInner, which the
        // hard-coded double-quoted names in the CASE expressions refer to.
        statisticalQueryBuilder.FromPart = $"({boxQueryBuilder.StringRepresentation}) {nameof(SqlCodeSections.AS)} {QuoteIdentifier("BoxQueryInner")}";

        return statisticalQueryBuilder;
    }

    public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure,
        string dimensionAlias,
        string dashboardItemQueryAlias, double mustache)
    {
        // Per-dimension box plot. It uses the same quartile and whisker arithmetic as the
        // whole-data version, but every percentile is partitioned by the dimension, so each
        // dimension value gets its own figures.
        var boxQueryBuilder = new QueryBuilder(this);

        dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
        dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

        string measureValueAlias;
        string orderMeasureValue;
        string orderPartitionDimension;
        if (measure.IsDate())
        {
            measureValueAlias = ExpressionBuilder.Field(measure.Title + "Casted");
            orderMeasureValue = QuoteIdentifier("ConvertedQuery") + "." + measureValueAlias;
            // For dates the dimension is also read from ConvertedQuery, because in that case the
            // FROM clause exposes only that subquery alias.
            orderPartitionDimension = QuoteIdentifier("ConvertedQuery") + "." + dimensionAlias;
        }
        else
        {
            measureValueAlias = ExpressionBuilder.Field(measure.Title);
            orderMeasureValue = dashboardItemQueryAlias + "." + measureValueAlias;
            orderPartitionDimension = dashboardItemQueryAlias + "." + dimensionAlias;
        }

        var p50 =
            $"percentile_disc(0.5) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER (PARTITION BY {orderPartitionDimension})";
        var p25 =
            $"percentile_disc(0.25) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER (PARTITION BY {orderPartitionDimension})";
        var p75 =
            $"percentile_disc(0.75) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER (PARTITION BY {orderPartitionDimension})";
        var p0 =
            $"percentile_disc(0) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER (PARTITION BY {orderPartitionDimension})";
        var p100 =
            $"percentile_disc(1) WITHIN GROUP (ORDER BY {orderMeasureValue}) OVER (PARTITION BY {orderPartitionDimension})";

        // DISTINCT is written into this first select expression. Window results are equal within a
        // partition, so rows collapse to one per dimension value. It only forms valid SQL if this
        // element is rendered right after SELECT.
        boxQueryBuilder.AddSelectElement($"DISTINCT {orderPartitionDimension}",
            dimensionAlias);
        boxQueryBuilder.AddSelectElement(p50, ExpressionBuilder.Field("Median"));
        boxQueryBuilder.AddSelectElement(p25, ExpressionBuilder.Field("Q1"));
        boxQueryBuilder.AddSelectElement(p75, ExpressionBuilder.Field("Q3"));
        boxQueryBuilder.AddSelectElement(p0, ExpressionBuilder.Field("Q0"));
        boxQueryBuilder.AddSelectElement(p100, ExpressionBuilder.Field("Q4"));


        var iqrCalculated = $"({p75} - {p25})";

        var point0IQR = $"({p25} - {mustache.ToString(new CultureInfo("en-US"))} * {iqrCalculated})";
        boxQueryBuilder.AddSelectElement(point0IQR, ExpressionBuilder.Field("Q0IQR"));

        var point4IQR = $"({p75} + {mustache.ToString(new CultureInfo("en-US"))} * {iqrCalculated})";
        boxQueryBuilder.AddSelectElement(point4IQR,
            ExpressionBuilder.Field("Q4IQR"));


        if (measure.IsDate())
        {
            var dateDiffExpr = string.Format("datediff(second, '1970-01-01', {0})",
                dashboardItemQueryAlias + "." + measure.Title);
            boxQueryBuilder.FromPart =
                $"{nameof(SqlCodeSections.FROM)} (SELECT *, {dateDiffExpr} {nameof(SqlCodeSections.AS)} {measureValueAlias} {nameof(SqlCodeSections.FROM)} {dashboardItemQueryAlias})" +
                $" {nameof(SqlCodeSections.AS)} {QuoteIdentifier("ConvertedQuery")}";
        }
        else
        {
            boxQueryBuilder.FromPart = $"FROM {dashboardItemQueryAlias}";
        }

        var statisticalQueryBuilder = new QueryBuilder(this);

        // A null alias keeps the inner column names, and the dimension comes first so each output
        // row is labeled.
        statisticalQueryBuilder.AddSelectElement(dimensionAlias, null);
        statisticalQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Median"), null);
        statisticalQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Q1"), null);
        statisticalQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Q3"), null);
        statisticalQueryBuilder.AddSelectElement(
            $"({nameof(SqlCodeSections.CASE)} {nameof(SqlCodeSections.WHEN)} \"BoxQueryInner\".\"Q0IQR\" > \"BoxQueryInner\".\"Q0\" {nameof(SqlCodeSections.THEN)} \"BoxQueryInner\".\"Q0IQR\" {nameof(SqlCodeSections.ELSE)} \"BoxQueryInner\".\"Q0\" {nameof(SqlCodeSections.END)})",
            ExpressionBuilder.Field("Min"));

        statisticalQueryBuilder.AddSelectElement(
            $"({nameof(SqlCodeSections.CASE)} {nameof(SqlCodeSections.WHEN)} \"BoxQueryInner\".\"Q4IQR\" > \"BoxQueryInner\".\"Q4\" {nameof(SqlCodeSections.THEN)} \"BoxQueryInner\".\"Q4\" {nameof(SqlCodeSections.ELSE)} \"BoxQueryInner\".\"Q4IQR\" {nameof(SqlCodeSections.END)})",
            ExpressionBuilder.Field("Max"));

        statisticalQueryBuilder.FromPart = $"({boxQueryBuilder.StringRepresentation}) {nameof(SqlCodeSections.AS)} {QuoteIdentifier("BoxQueryInner")}";

        return statisticalQueryBuilder;
    }

    /// <param name="measure">measure</param>
    /// <param name="dimensionAlias">dimension alias</param>
    /// <param name="subDimensionAlias">sub dimension alias</param>
    /// <param name="dashboardItemQueryAlias">it can be pager, summarization or summarization_summarization</param>
    public override QueryBuilder ConstructEmissionsQuery(
        DataConfigItemProperties measure, string dimensionAlias, string subDimensionAlias, string dashboardItemQueryAlias)
    {
        // Lists outliers per dimension. Rows of the dashboard item query are joined to BoxQuery on
        // the dimension, only measures outside Min..Max pass the WHERE, and each group gathers
        // them into comma-separated strings.
        Expr measureColumn = ExpressionBuilder.Field(measure.Title);
        var dimensionAliasQuoted = ExpressionBuilder.Field(dimensionAlias);
        var subDimensionAliasQuoted = ExpressionBuilder.Field(subDimensionAlias);
        dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

        QueryBuilder emissionsQueryBuilder = new QueryBuilder(this);
        emissionsQueryBuilder.AddSelectElement(dashboardItemQueryAlias + "." + dimensionAliasQuoted, dimensionAliasQuoted);

        // STRING_AGG joins the outlying measure values and, below, the matching sub-dimension
        // names. A dimension with no outliers yields no row, because the join and WHERE remove all
        // of its rows.
        var measureValueExpession = $"STRING_AGG({measureColumn} , ',')";

        emissionsQueryBuilder.AddSelectElement(
            measureValueExpession,
            ExpressionBuilder.Field("Emissions"));

        emissionsQueryBuilder.AddSelectElement($"STRING_AGG({subDimensionAliasQuoted} , ',')",
            ExpressionBuilder.Field("Names_Emissions"));

        // BoxQuery is referenced but not built here. It must be in scope when the SQL runs, with
        // the dimension, Min and Max columns that the per-dimension ConstructBoxQuery outputs.
        emissionsQueryBuilder.FromPart = $"{nameof(SqlCodeSections.FROM)} {dashboardItemQueryAlias} JOIN {QuoteIdentifier("BoxQuery")} ON {QuoteIdentifier("BoxQuery")}.{dimensionAliasQuoted} = {dashboardItemQueryAlias}.{dimensionAliasQuoted}";

        // Date measures become epoch seconds so they share units with the box limits. Example: Min
        // 2, Max 35 and values 1, 10 and 40 in one group give Emissions "1,40".
        var measureValueString = measure.IsDate() ? $"datediff(second, '1970-01-01', {dashboardItemQueryAlias}.{measureColumn})" : $"{dashboardItemQueryAlias}.{measureColumn}";

        emissionsQueryBuilder.WherePart =
            $"{nameof(SqlCodeSections.WHERE)} {measureValueString} NOT BETWEEN {QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Min")} AND {QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Max")}";

        emissionsQueryBuilder.GroupByPart = $"GROUP BY {dashboardItemQueryAlias}.{dimensionAliasQuoted}";

        return emissionsQueryBuilder;
    }

    /// <param name="measure">measure</param>
    /// <param name="dimensionAlias">dimension alias</param>
    /// <param name="dashboardItemQueryAlias">it can be pager, summarization or summarization_summarization</param>
    public override QueryBuilder ConstructEmissionsQuery(
        DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias)
    {
        // Whole-data variant: BoxQuery is cross joined and there is no GROUP BY, so all outliers
        // fold into a single row, and the dimension values become Names_Emissions. With no
        // outliers, STRING_AGG yields NULL.
        Expr measureColumn = ExpressionBuilder.Field(measure.Title);
        dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
        dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

        QueryBuilder emissionsQueryBuilder = new QueryBuilder(this);
        var measureValueExpession = $"STRING_AGG({measureColumn} , ',')";

        emissionsQueryBuilder.AddSelectElement(
            measureValueExpession,
            ExpressionBuilder.Field("Emissions"));

        emissionsQueryBuilder.AddSelectElement($"STRING_AGG({dimensionAlias} , ',')",
            ExpressionBuilder.Field("Names_Emissions"));

        emissionsQueryBuilder.FromPart = $"{nameof(SqlCodeSections.FROM)} {dashboardItemQueryAlias} CROSS JOIN {QuoteIdentifier("BoxQuery")}";

        var measureValueString = measure.IsDate() ? $"datediff(second, '1970-01-01', {dashboardItemQueryAlias}.{measureColumn})" : $"{dashboardItemQueryAlias}.{measureColumn}";

        emissionsQueryBuilder.WherePart =
            $"{nameof(SqlCodeSections.WHERE)} {measureValueString} NOT BETWEEN {QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Min")} AND {QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Max")}";

        return emissionsQueryBuilder;
    }

    #endregion

    #region Filter constructors

    /// <summary>
    /// Builds one predicate for a field and wraps it in parentheses so it keeps its grouping when
    /// combined with other conditions. In Model mode the given alias is replaced by
    /// ds{dsId}_{fieldId}.
    /// </summary>
    public override string GetFilterExpression(int fieldId, FilterType filterType,
        List<string> values,
        string columnAlias, DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode)
    {
        if (filterMode == QueryConstructionMode.Model)
        {
            columnAlias = $"ds{dsId}_{fieldId}";
        }

        Dictionary<DataSetFieldDataType, Func<DataSourceType,
            string>> dateTimeRelatedFilters = new Dictionary<DataSetFieldDataType, Func<DataSourceType, string>>
        {
            { DataSetFieldDataType.DateTime, CultureService.GetDateTimePattern },
            { DataSetFieldDataType.Time, CultureService.GetTimePattern },
            { DataSetFieldDataType.Date, CultureService.GetDatePattern },
        };

        MsSqlExpressionBuilder exprBuilder = new MsSqlExpressionBuilder();

        Expr columnExpression = exprBuilder.Field(columnAlias);

        // Maps each raw value to an expression. Pattern filters get a lower-cased LIKE pattern
        // from BuildSqlLikePattern. Otherwise null, or "null" in any letter case, becomes SQL
        // NULL, and anything else becomes a literal typed by dataType. The sequence is lazy and is
        // re-evaluated each time it is read below.
        IEnumerable<Expr> columnValues = values.Select((string v) =>
        {
            Expr value;
            if (filterType.IsPatternFilter())
            {
                value = exprBuilder.String(
                    filterType.BuildSqlLikePattern(v.ToLower()));
            }
            else
            {
                value = v?.ToLower() switch
                {
                    null or "null" => exprBuilder.Null(),
                    _ => exprBuilder.Literal(dataType, v),
                };
            }
            return value;
        });

        // These are the first and second values, or null when missing; only between uses the
        // second one, as its upper bound.
        Expr item = columnValues.FirstOrDefault();
        Expr item2 = columnValues.Skip(1).FirstOrDefault();

        // True for every type except String. Compare filters on a String field therefore skip the
        // compare arm and reach the final switch, where lt on a String ends in
        // NotSupportedException.
        Func<DataSetFieldDataType, bool> isValidTypeForLanguageFilter = (DataSetFieldDataType type) => type != DataSetFieldDataType.String && type != DataSetFieldDataType.String;

        // If values hold "", "null" or null, IN adds OR IS NULL, since IN never matches a NULL
        // column, and NOT IN is paired with IS NOT NULL. Pattern filters apply only to String and
        // compare Lower(column) with the lower-cased pattern, so matching ignores case. isnull
        // also counts an empty string form as null, and notnullstrict requires a non-empty string
        // form. Any other pairing throws NotSupportedException.
        Expr result = filterType switch
        {
            FilterType.eq =>
                exprBuilder.Equal(columnExpression, item)!,
            FilterType.neq =>
                exprBuilder.NotEqual(columnExpression, item)!,
            FilterType.@in =>
                values.Contains("") || values.Contains("null") || values.Contains(null)! ?
                exprBuilder.Or(exprBuilder.In(columnExpression, exprBuilder.Tuple(columnValues)),
                exprBuilder.IsNull(columnExpression))!
                : exprBuilder.In(columnExpression, exprBuilder.Tuple(columnValues))!,
            FilterType.notin =>
                values.Contains("") || values.Contains("null") || values.Contains(null)! ?
                exprBuilder.And(exprBuilder.NotIn(columnExpression, exprBuilder.Tuple(columnValues)),
                exprBuilder.IsNotNull(columnExpression))!
                : exprBuilder.NotIn(columnExpression, exprBuilder.Tuple(columnValues))!,
            _ when filterType.IsCompareFilter() && isValidTypeForLanguageFilter(dataType) =>
                filterType switch
                {
                    FilterType.between =>
                        exprBuilder.Between(columnExpression, item, item2),

                    FilterType.lt =>
                        exprBuilder.LessThen(columnExpression, item!),

                    FilterType.gt =>
                        exprBuilder.GreaterThen(columnExpression, item!),

                    FilterType.lteq =>
                        exprBuilder.LessEqualThen(columnExpression, item!),

                    FilterType.gteq =>
                        exprBuilder.GreaterEqualThen(columnExpression, item!)
                },
            _ => filterType switch
            {
                FilterType.like or FilterType.starts or FilterType.ends
                    when dataType == DataSetFieldDataType.String =>
                    exprBuilder.Like(exprBuilder.Lower(columnExpression), item!),

                FilterType.notlike or FilterType.notstarts or FilterType.notends
                    when dataType == DataSetFieldDataType.String =>
                    exprBuilder.NotLike(exprBuilder.Lower(columnExpression), item!),

                FilterType.notnullstrict =>
                    exprBuilder.And(exprBuilder.IsNotNull(columnExpression),
                    exprBuilder.NotEqual(exprBuilder.ToString(columnExpression), exprBuilder.String(""))),

                FilterType.isnull =>
                    exprBuilder.Or(exprBuilder.IsNull(columnExpression),
                        exprBuilder.Equal(exprBuilder.ToString(columnExpression), exprBuilder.String(""))),

                FilterType.@notnull =>
                    exprBuilder.IsNotNull(columnExpression),

                _ =>
                    throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported")
            }
        };

        return "(" + result.Expression + ")";
    }

    #endregion
}
