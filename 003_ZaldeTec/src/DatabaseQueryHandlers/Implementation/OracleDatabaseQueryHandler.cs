/*
 * Turns dashboard configuration into Oracle SQL fragments: bracketed filter predicates, box-plot
 * statistics queries, outlier ("emissions") listing queries and ORDER BY clauses. Filters are
 * assembled as expression trees with OracleExpressionBuilder and rendered to text at the end. A
 * box query is built in two layers: an inner query computes percentiles and IQR fences over the
 * item query, and a main query turns those into Median, Q1, Q3, Min and Max. The emissions queries
 * compare each item row against a relation quoted as BoxQuery and expect it to expose Min and Max
 * (and, in the grouped form, the dimension column), as the matching ConstructBoxQuery overload
 * produces. The order part resolves each sorted config item either to a column reference or to a
 * formula with its field placeholders replaced.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Enums;
using System.Globalization;
using System.Text;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.DatabaseQueryHandlers.Implementation
{
    /// <summary>
    /// Oracle variant of the database query handler; culture and settings are passed straight to
    /// the base class, which supplies QuoteIdentifier, GetSortOrderPart and CultureService used
    /// below.
    /// </summary>
    public class OracleDatabaseQueryHandler : AbstractDatabaseQueryHandler
    {
        /// <summary>
        /// Single builder instance held for the life of the handler and returned by
        /// ExpressionBuilder, so the box, emissions and order methods all quote names through it.
        /// </summary>
        private readonly OracleExpressionBuilder _expressionBuilder = new OracleExpressionBuilder();

        public OracleDatabaseQueryHandler(ICultureService cultureService, DataHandlerSettings settings) : base(cultureService, settings)
        {
        }

        public override DataSourceType Type => DataSourceType.Oracle;

        public override string DbmsName => "Oracle";

        /// <summary>
        /// The override narrows the return type to OracleExpressionBuilder, so callers get the
        /// Oracle-specific members without a cast.
        /// </summary>
        public override OracleExpressionBuilder ExpressionBuilder => _expressionBuilder;

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">If filter or data type not supported</exception>
        public override string GetFilterExpression(int fieldId, FilterType filterType, List<string> values, string columnAlias, DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode)
        {
            Expr expr;
            // In Model mode the caller's alias is ignored and the model column name is used
            // instead, e.g. dsId 3 and fieldId 17 give "ds3_17".
            if (filterMode == QueryConstructionMode.Model)
                columnAlias = $"ds{dsId}_{fieldId}";

            var literals = new Dictionary<DataSetFieldDataType, Func<DataSourceType, string>>
            {
                { DataSetFieldDataType.DateTime, CultureService.GetDateTimePattern },
                { DataSetFieldDataType.Time, CultureService.GetTimePattern },
                { DataSetFieldDataType.Date, CultureService.GetDatePattern }
            };
            var e = new OracleExpressionBuilder();

            var field = e.Field(columnAlias);
            // Each raw value becomes an expression: pattern filters get a LIKE pattern string, the
            // text "null" in any letter case or a null value becomes SQL NULL, and anything else
            // becomes a literal typed by dataType. The sequence is lazy, so it is re-evaluated
            // each time it is enumerated below.
            var vals = values.Select(v =>
            {
                if (filterType.IsPatternFilter())
                    return e.String(filterType.BuildSqlLikePattern(v));
                if (v?.ToLower() is "null" or null)
                    return e.Null();
                return e.Literal(dataType, v);

            });
            // param0 serves single-value operators and param1 is the upper bound for between;
            // either is null when too few values are supplied.
            var param0 = vals.FirstOrDefault();
            var param1 = vals.Skip(1).FirstOrDefault();
            // Booleans and strings are excluded from range comparisons, so such a filter on those
            // types falls through to the default branch and throws NotSupportedException.
            var isComparable = (DataSetFieldDataType type) => type != DataSetFieldDataType.Boolean && type != DataSetFieldDataType.String;
            switch (filterType)
            {
                case FilterType.eq:
                    expr = e.Equal(field, param0);
                    break;
                case FilterType.neq:
                    expr = e.NotEqual(field, param0);
                    break;
                case FilterType.@in:
                    // An SQL IN never matches a NULL column, so when the list carries an empty
                    // string, "null" or null, an explicit IS NULL test is ORed in. The check is
                    // exact, so "NULL" in upper case does not trigger it.
                    if (values.Contains("") || values.Contains("null") || values.Contains(null))
                    {
                        expr = e.Or(e.In(field, e.Tuple(vals)), e.IsNull(field));
                    }
                    else
                    {
                        expr = e.In(field, e.Tuple(vals));
                    }
                    break;
                case FilterType.notin:
                    // Mirror of the IN case: when a null-like value is in the exclusion list, rows
                    // whose column is NULL are also removed by ANDing IS NOT NULL.
                    if (values.Contains("") || values.Contains("null") || values.Contains(null))
                    {
                        expr = e.And(e.NotIn(field, e.Tuple(vals)), e.IsNotNull(field));
                    }
                    else
                    {
                        expr =  e.NotIn(field, e.Tuple(vals));
                    }
                    break;
                // Reached only after the equality and list cases above; it handles between, lt,
                // gt, lteq and gteq for types that passed isComparable.
                case { } when filterType.IsCompareFilter() && isComparable(dataType):
                    expr = filterType switch
                    {
                        FilterType.between => e.Between(field, param0, param1),
                        FilterType.lt => e.LessThen(field, param0),
                        FilterType.gt => e.GreaterThen(field, param0),
                        FilterType.lteq => e.LessEqualThen(field, param0),
                        FilterType.gteq => e.GreaterEqualThen(field, param0)
                    };
                    break;
                // param0 already holds the pattern produced by BuildSqlLikePattern, so starts and
                // ends differ from like only in that pattern, and all three share one
                // case-insensitive match. On non-string types these filters reach the default
                // branch.
                case FilterType.like or FilterType.starts or FilterType.ends when dataType == DataSetFieldDataType.String:
                        expr = e.ILike(field,param0);
                    break;
                case FilterType.notlike or FilterType.notstarts or FilterType.notends when dataType == DataSetFieldDataType.String:
                        expr = e.NotILike(field,param0);
                    break;
                // Treats an empty text value as missing as well: the field is converted to a
                // string and compared with an empty literal, ORed with IS NULL.
                case FilterType.isnull:
                    expr =  e.Or(
                        e.IsNull(field),
                        e.Equal(e.ToString(field), e.String(""))
                    );
                    break;
                // Strict counterpart of isnull: the value must be non-NULL and its string form
                // must not be empty, whereas plain notnull below checks only IS NOT NULL.
                case FilterType.notnullstrict:
                    expr = e.And(
                        e.IsNotNull(field),
                        e.NotEqual(e.ToString(field), e.String(""))
                    );
                    break;
                case FilterType.@notnull:
                    expr = e.IsNotNull(field);
                    break;
                default:
                    throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported");
            }

            // The outer brackets keep the predicate intact when callers join several filters with
            // AND or OR.
            return "(" + expr.Expression + ")";
        }

        /// <summary>
        /// Constructs inner query to select Q0 - Q4 values using percentile function
        /// </summary>
        /// <param name="measure">Measure that should be present at the inner query</param>
        /// <param name="dashboardItemQueryAlias">Item query alias</param>
        /// <param name="mustache">Mustache multiplier</param>
        /// <returns>Inner query string representation</returns>
        private QueryBuilder ConstructBoxInnerQuery(DataConfigItemProperties measure, string dashboardItemQueryAlias, double mustache)
        {
            var builder = new QueryBuilder(this);

            // Percentile function requires having data as a number, so if we are dealing with dates, we have to convert it first
            string measureValueWrapper, field;
            string queryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);
            // For dates the FROM part (set further down) becomes a subquery named ConvertedQuery
            // that adds a "<Title>Casted" TIMESTAMP column, and the percentiles order by that
            // column instead of the raw one.
            if (measure.IsDate())
            {
                measureValueWrapper = ExpressionBuilder.Field($"{measure.Title}Casted");
                field = QuoteIdentifier("ConvertedQuery") + '.' + measureValueWrapper;
            }
            else
            {
                measureValueWrapper = ExpressionBuilder.Field(measure.Title);
                field = queryAlias + '.' + measureValueWrapper;
            }

            // Obtains quartiles values
            string medianPercentileExpression = string.Format("percentile_cont({0}) WITHIN GROUP (ORDER BY {1})", "0.5", field);
            string q1PercentileExpression = string.Format("percentile_cont({0}) WITHIN GROUP (ORDER BY {1})", "0.25", field);
            string q3PercentileExpression = string.Format("percentile_cont({0}) WITHIN GROUP (ORDER BY {1})", "0.75", field);
            // Percentiles 0 and 1 are the smallest and largest values, used as Q0 and Q4.
            string q0PercentileExpression = string.Format("percentile_cont({0}) WITHIN GROUP (ORDER BY {1})", "0", field);
            string q4PercentileExpression = string.Format("percentile_cont({0}) WITHIN GROUP (ORDER BY {1})", "1", field);
            // Inner select order is Median, Q1, Q3, Q0, Q4, Q0IQR, Q4IQR; the main query refers to
            // these by alias, so renaming one requires the same change in ConstructBoxMainQuery.
            builder.AddSelectElement(medianPercentileExpression, ExpressionBuilder.Field("Median"));
            builder.AddSelectElement(q1PercentileExpression, ExpressionBuilder.Field("Q1"));
            builder.AddSelectElement(q3PercentileExpression, ExpressionBuilder.Field("Q3"));
            builder.AddSelectElement(q0PercentileExpression, ExpressionBuilder.Field("Q0"));
            builder.AddSelectElement(q4PercentileExpression, ExpressionBuilder.Field("Q4"));

            // Obtains extreme values
            string iqrExpression = $"({q3PercentileExpression} - {q1PercentileExpression})";
            // The multiplier is formatted with en-US so the decimal separator is always a dot in
            // the SQL text. Example: mustache 1.5, Q1 10 and Q3 20 give IQR 10, Q0IQR 10 - 15 = -5
            // and Q4IQR 20 + 15 = 35.
            string q0IqrExpression = $"({q1PercentileExpression} - {mustache.ToString(new CultureInfo("en-US"))} * {iqrExpression})";
            builder.AddSelectElement(q0IqrExpression, ExpressionBuilder.Field("Q0IQR"));
            string q4IqrExpression = $"({q3PercentileExpression} + {mustache.ToString(new CultureInfo("en-US"))} * {iqrExpression})";
            builder.AddSelectElement(q4IqrExpression, ExpressionBuilder.Field("Q4IQR"));

            // If measure is date, we have to convert values first
            if (measure.IsDate())
            {
                string convertedColumn = $"CAST({queryAlias}.{ExpressionBuilder.Field(measure.Title)} AS TIMESTAMP)";
                // The derived table selects every column of the item query plus the TIMESTAMP
                // cast, so the item query's columns stay reachable through ConvertedQuery.
                builder.FromPart = $"{QueryParts.FromReservedWord} ({QueryParts.SelectReservedWord} *, {convertedColumn} {QueryParts.AsReservedWord} {measureValueWrapper} {QueryParts.FromReservedWord} {queryAlias}) {QueryParts.AsReservedWord} {QuoteIdentifier("ConvertedQuery")}";
            }
            else
            {
                // Non-date measures are read straight from the item query alias, matching the
                // field prefix chosen above.
                builder.FromPart = QueryParts.FromReservedWord + " " + queryAlias;
            }

            return builder;
        }

        /// <summary>
        /// Constructs main query to select upper and lower bounds of the whiskers values
        /// </summary>
        /// <param name="innerQuery">Inner query, that was constructed using <see cref="ConstructBoxInnerQuery(DataConfigItemProperties,string,double)"/>.</param>
        /// <param name="measure">Measure that should be present at the query</param>
        /// <returns>Main query string representation</returns>
        private QueryBuilder ConstructBoxMainQuery(QueryBuilder innerQuery, DataConfigItemProperties measure)
        {
            var builder = new QueryBuilder(this);
            string boxInnerQueryAlias = QuoteIdentifier("BoxInnerQuery");

            // Min is the greater of Q0IQR and Q0, so the lower whisker never goes below the
            // smallest value. Example: Q0IQR -5 and Q0 2 give Min 2.
            string q0IqrArgument = $"({QueryParts.CaseReservedWord} {QueryParts.WhenReservedWord} {boxInnerQueryAlias}.{QuoteIdentifier("Q0IQR")} > {boxInnerQueryAlias}.{QuoteIdentifier("Q0")} {QueryParts.ThenReservedWord} {boxInnerQueryAlias}.{QuoteIdentifier("Q0IQR")} {QueryParts.ElseReservedWord} {boxInnerQueryAlias}.{QuoteIdentifier("Q0")} {QueryParts.EndReservedWord})";
            // Max is the greater of Q4IQR and Q4. Example: Q4IQR 35 and Q4 30 give Max 35.
            string q4IqrArgument = $"({QueryParts.CaseReservedWord} {QueryParts.WhenReservedWord} {boxInnerQueryAlias}.{QuoteIdentifier("Q4IQR")} > {boxInnerQueryAlias}.{QuoteIdentifier("Q4")} {QueryParts.ThenReservedWord} {boxInnerQueryAlias}.{QuoteIdentifier("Q4IQR")} {QueryParts.ElseReservedWord} {boxInnerQueryAlias}.{QuoteIdentifier("Q4")} {QueryParts.EndReservedWord})";

            // Median, Q1 and Q3 pass through under their own names; Q0, Q4 and the fences are not
            // exposed except through Min and Max.
            builder.AddSelectElement(ExpressionBuilder.Field("Median"), null);
            builder.AddSelectElement(ExpressionBuilder.Field("Q1"), null);
            builder.AddSelectElement(ExpressionBuilder.Field("Q3"), null);
            builder.AddSelectElement(q0IqrArgument, ExpressionBuilder.Field("Min"));
            builder.AddSelectElement(q4IqrArgument, ExpressionBuilder.Field("Max"));
            // The inner query's full text is embedded as a derived table aliased BoxInnerQuery,
            // which the CASE expressions above refer to.
            builder.FromPart = $"({innerQuery.StringRepresentation}) {QueryParts.AsReservedWord} {QuoteIdentifier("BoxInnerQuery")}";

            return builder;
        }

        /// <inheritdoc />
        public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dashboardItemQueryAlias, double mustache)
        {
            // Without a dimension the inner query has no GROUP BY, so the result is a single row
            // of statistics for the whole item query.
            var innerQuery = ConstructBoxInnerQuery(measure, dashboardItemQueryAlias, mustache);
            return ConstructBoxMainQuery(innerQuery, measure);
        }

        /// <inheritdoc />
        public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias, double mustache)
        {
            var innerQuery = ConstructBoxInnerQuery(measure, dashboardItemQueryAlias, mustache);
            // Adding the dimension to the inner select and GROUP BY makes every percentile and
            // fence per dimension value.
            innerQuery.AddSelectElement(QuoteIdentifier(dimensionAlias), dimensionAlias);
            innerQuery.GroupByPart = QueryParts.GroupByReservedWord + " " + QuoteIdentifier(dimensionAlias);

            var query = ConstructBoxMainQuery(innerQuery, measure);
            // The main query re-exposes the dimension so each statistics row stays labelled; the
            // emissions query joins on this column.
            query.AddSelectElement(QuoteIdentifier(dimensionAlias), dimensionAlias);

            return query;
        }

        /// <inheritdoc />
        public override QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias, string subDimensionAlias, string dashboardItemQueryAlias)
        {
            // Measure, dimension, sub-dimension and item alias are all quoted through the builder,
            // so they must match the aliases the item query actually produced.
            var measureExpr = ExpressionBuilder.Field(measure.Title);
            string dimension = ExpressionBuilder.Field(dimensionAlias);
            string subDimension = ExpressionBuilder.Field(subDimensionAlias);
            string queryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

            QueryBuilder builder = new QueryBuilder(this);
            builder.AddSelectElement($"{queryAlias}.{dimension}", dimension);

            // Listing outlier values and their names
            builder.AddSelectElement($"LISTAGG({measureExpr}, ',') {QueryParts.WithinGroupReservedWord} ({QueryParts.OrderByReservedWord} {measureExpr})", ExpressionBuilder.Field("Emissions"));
            // LISTAGG joins the outlying values, and separately their sub-dimension names, into
            // comma-separated strings, each sorted by its own value. The two lists are therefore
            // ordered independently.
            builder.AddSelectElement($"LISTAGG({subDimension}, ',') {QueryParts.WithinGroupReservedWord} ({QueryParts.OrderByReservedWord} {subDimension})", ExpressionBuilder.Field("Names_Emissions"));

            // Each item row is paired with the BoxQuery row of the same dimension value, which
            // requires BoxQuery to come from the grouped box query.
            builder.FromPart = $"{QueryParts.FromReservedWord} {queryAlias} {QueryParts.JoinReservedWord} {QuoteIdentifier("BoxQuery")} {QueryParts.OnReservedWord} {QuoteIdentifier("BoxQuery")}.{dimension} = {queryAlias}.{dimension}";

            // Date measures are cast to TIMESTAMP so they compare against Min and Max, which were
            // computed from TIMESTAMP-cast values.
            var divValue = measure.IsDate() ? $"CAST({queryAlias}.{measureExpr} AS TIMESTAMP)" : $"{queryAlias}.{measureExpr}";

            // NOT BETWEEN is inclusive of its bounds, so only values strictly below Min or above
            // Max count as outliers. Example: with Min 2 and Max 35, 40 is listed and 35 is not.
            builder.WherePart = $"{QueryParts.WhereReservedWord} {divValue} {QueryParts.NotBetweenReservedWord} {QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Min")} {QueryParts.AndReservedWord} {QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Max")}";
            // One output row per dimension value, each carrying the lists for that value only.
            builder.GroupByPart = $"{QueryParts.GroupByReservedWord} {queryAlias}.{dimension}";

            return builder;
        }

        /// <inheritdoc />
        public override QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias)
        {
            var measureExpr = ExpressionBuilder.Field(measure.Title);
            string dimension = ExpressionBuilder.Field(dimensionAlias);
            string queryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

            QueryBuilder builder = new QueryBuilder(this);
            // Listing outlier values and their names
            builder.AddSelectElement($"LISTAGG({measureExpr}, ',') {QueryParts.WithinGroupReservedWord} ({QueryParts.OrderByReservedWord} {measureExpr})", ExpressionBuilder.Field("Emissions"));
            // In this form the dimension values serve as the outlier names.
            builder.AddSelectElement($"LISTAGG({dimension}, ',') {QueryParts.WithinGroupReservedWord} ({QueryParts.OrderByReservedWord} {dimension})", ExpressionBuilder.Field("Names_Emissions"));

            // The cross join pairs every item row with every BoxQuery row, so with the single-row
            // ungrouped box query all rows face the same bounds. Without a GROUP BY, the result is
            // one row listing all outliers.
            builder.FromPart = $"{QueryParts.FromReservedWord} {queryAlias} {QueryParts.CrossJoinReservedWord} {QuoteIdentifier("BoxQuery")}";

            var divValue = measure.IsDate() ? $"CAST({queryAlias}.{measureExpr} AS TIMESTAMP)" : $"{queryAlias}.{measureExpr}";

            builder.WherePart = $"{QueryParts.WhereReservedWord} {divValue} {QueryParts.NotBetweenReservedWord} {QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Min")} {QueryParts.AndReservedWord} {QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Max")}";

            return builder;
        }

        /// <inheritdoc />
        public override string GetQueryOrderPart(List<DataConfigItem> sortConfigData, IEnumerable<DataSetFieldDTO> relatedDataSetFields, QueryConstructionMode queryConstructionMode, GraphType? graphType)
        {
            // Only items sorted Asc or Desc contribute; any other sort type is skipped.
            var orderedDrillables = sortConfigData.Where(w => w.Properties.SortType is ConfigSortType.Asc or ConfigSortType.Desc);
            var orderParts = new List<string>();
            foreach (var item in orderedDrillables)
            {
                // A missing Type is handled as a plain field.
                if (item.Properties.Type is null or ConfigValueType.field)
                {
                    // First throws InvalidOperationException when no related dataset field has the
                    // item's id.
                    var dsField = relatedDataSetFields.First(f => f.Id == item.Properties.Id);
                    // Model mode sorts by the model column name (e.g. "ds3_17"); every other mode
                    // sorts by the column alias inside the inner model subquery.
                    string field = queryConstructionMode switch
                    {
                        QueryConstructionMode.Model => ExpressionBuilder.Field($"ds{dsField.DataSetId}_{item.Properties.Id}"),
                        _ => QuoteIdentifier("innerModelQuery") + '.' + QuoteIdentifier(dsField.ColumnAlias)
                    };

                    // Pivot tables sort by the same wrapped select element the builder produces
                    // for pivot categories, so the ORDER BY matches the selected expression.
                    if (graphType is GraphType.pivot_table)
                        field = ExpressionBuilder.GetSelectElementForPivotTableCategory(field);

                    orderParts.Add(field + ' ' + GetSortOrderPart(item.Properties.SortType ?? default));


                }
                // Formula items are used only when they list at least one field id. Every
                // placeholder for each id is replaced by a real column reference.
                if (item.Properties.Type == ConfigValueType.formula && item.Properties.FieldIds is not null && item.Properties.FieldIds.Length > 0)
                {
                    string formula = item.Properties.Formula;
                    var mode = queryConstructionMode;
                    switch (mode)
                    {
                        // Table mode substitutes inner-model-query column aliases. Model mode
                        // below uses "ds{DataSetId}_{fieldId}" names, and any other mode leaves
                        // the formula text unchanged.
                        case QueryConstructionMode.Table:
                            foreach (var fieldId in item.Properties.FieldIds)
                            {
                                var dsField = relatedDataSetFields.First(f => f.Id == fieldId);
                                string field = QuoteIdentifier("innerModelQuery") + '.' + QuoteIdentifier(dsField.ColumnAlias);
                                formula = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), field);
                            }
                            break;
                        case QueryConstructionMode.Model:
                            foreach (var fieldId in item.Properties.FieldIds)
                            {
                                int dsId = relatedDataSetFields.First(x => x.Id == fieldId).DataSetId;
                                formula = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), ExpressionBuilder.Field($"ds{dsId}_{fieldId}"));
                            }
                            break;
                    }

                    // The sort direction for formulas comes from the expression builder, while
                    // field items above use the handler's own GetSortOrderPart.
                    orderParts.Add(formula + ' ' + ExpressionBuilder.GetSortOrderPart(item.Properties.SortType ?? default));
                }
            }

            // With nothing to sort, an empty string is returned so callers can append the result
            // unconditionally.
            if (orderParts.Count <= 0)
            {
                return "";
            }

            // The clause starts with a space and joins the parts with ", ", so it can be
            // concatenated directly after the rest of the query.
            var sb = new StringBuilder(" " + QueryParts.OrderByReservedWord + " ");
            sb.AppendJoin(", ", orderParts);

            return sb.ToString();
        }

        /// <summary>
        /// Values are converted to text with the builder's string cast.
        /// </summary>
        protected override string GetCoalesceCastConvertation(string field) =>
            ExpressionBuilder.CastToString(field);
    }
}
