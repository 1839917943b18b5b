/*
 * Provides the ClickHouse flavour of the database query handler, overriding selected steps of
 * AbstractDatabaseQueryHandler while the base class handles the rest. Under the ReduceCasts flag
 * it writes null-safe joins and skips string casts. It turns filter definitions into parenthesised
 * ClickHouse expressions built with ClickHouseExpressionBuilder. It caps an offset without a
 * limit, and chooses a query constructor from the model's relationship type. It also emits
 * box-plot SQL: an inner query computes exact quantiles and whisker bounds, an outer query clamps
 * the whiskers, and the emissions queries collect values outside those bounds with groupArray.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryBuilders.Interfaces;
using ZaldeTec.QueryConstructors;
using ZaldeTec.QueryConstructors.Implementation;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.DatabaseQueryHandlers.Implementation
{
    public class ClickhouseDatabaseQueryHandler : AbstractDatabaseQueryHandler
    {
        /// <summary>
        /// One builder per handler, exposed through ExpressionBuilder and used by the box and
        /// emissions queries. GetFilterExpression creates its own builder instead.
        /// </summary>
        private readonly ClickHouseExpressionBuilder _expressionBuilder = new();
        public ClickhouseDatabaseQueryHandler(ICultureService cultureService, DataHandlerSettings settings) : base(cultureService, settings) { }
        
        public override DataSourceType Type { get => DataSourceType.Clickhouse; }
        public override string DbmsName => "ClickHouse";
        public override ClickHouseExpressionBuilder ExpressionBuilder { get => _expressionBuilder; }

        /// <summary>
        /// With ReduceCasts on, the join condition uses isNotDistinctFrom, which treats two NULLs
        /// as equal. Rows whose dimension is NULL therefore still join without a coalesce or cast.
        /// graphType is not used on this path. Otherwise the base implementation adds the
        /// condition.
        /// </summary>
        public override void CoalesceCast(CTEBuilder cte, KeyValuePair<int, string> subQueryDimension, DataConfigItem dimension, List<string> joins, GraphType? graphType, string queryName) {
            if (Settings.FeatureFlags.ReduceCasts) {
                joins.Add($"isNotDistinctFrom({QuoteIdentifier(cte.CteAlias)}.{QuoteIdentifier(subQueryDimension.Value)},{QuoteIdentifier(queryName)}.{QuoteIdentifier(dimension.Properties.Title)})");
                return;
            }

            base.CoalesceCast(cte, subQueryDimension, dimension, joins, graphType, queryName);
        }

        /// <summary>
        /// Resolves the column reference from the mode and ids, and turns each value into a
        /// pattern, NULL or typed literal. It then picks the first matching (filterType, dataType)
        /// arm and returns the expression wrapped in parentheses.
        /// </summary>
        public override string GetFilterExpression(int fieldId, FilterType filterType, List<string> values, string columnAlias, DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode) {
            // Only the like arm on DateTime, Date or Time uses this map. It formats the column
            // with the culture's pattern for ClickHouse so the pattern matches the displayed text.
            Dictionary<DataSetFieldDataType, Func<DataSourceType, string>> dataPatternMapping = new() {
                { DataSetFieldDataType.DateTime, CultureService.GetDateTimePattern },
                { DataSetFieldDataType.Time, CultureService.GetTimePattern },
                { DataSetFieldDataType.Date, CultureService.GetDatePattern }
            };
            ClickHouseExpressionBuilder builder = new ClickHouseExpressionBuilder();
            Expr field;
            // Model mode uses the generated column name, e.g. dsId 3 and fieldId 7 give ds3_7.
            // Table preview, or both ids being 0, uses the bare alias. Any other case qualifies
            // the alias with innerModelQuery.
            if (filterMode == QueryConstructionMode.Model) field = builder.Field($"ds{dsId}_{fieldId}");
            else if (filterMode == QueryConstructionMode.ModelTablePreview || (fieldId == 0 && dsId == 0)) field = builder.Field(columnAlias);
            else field = builder.Field("innerModelQuery", columnAlias);
            // The Select is lazy, so it is evaluated again on each use below (first value, second
            // value, tuple). Pattern filters build a LIKE pattern from every value, even null.
            // Otherwise null or "null" in any letter case becomes SQL NULL.
            var expressions = values.Select(v => {
                if (filterType.IsPatternFilter()) return builder.String(filterType.BuildSqlLikePattern(v));
                if (v == null || v.ToLower() == "null") return builder.Null();
                return builder.Literal(dataType, v);
            });
            // The first value serves single-operand filters and the second serves between. Either
            // is null when too few values are given.
            var firstValue = expressions.FirstOrDefault();
            var secondValue = expressions.Skip(1).FirstOrDefault();
            if (!Settings.FeatureFlags.ReduceCasts &&dataType == DataSetFieldDataType.String) {
                // The Expr is converted to string to be wrapped in a string cast. This happens
                // only when ReduceCasts is off.
                field = builder.CastToString((string)field, false);
            }
            // The lambda rejects only Boolean and String, so comparison filters apply to every
            // other data type.
            Func<DataSetFieldDataType, bool> isNotStringAndNotSpatial = (DataSetFieldDataType type) => type != DataSetFieldDataType.Boolean && type != DataSetFieldDataType.String;
            // Arms are tried in order and the first match wins. For in, an empty string in the
            // values also matches NULL rows: coalesce swaps NULL for the quoted-alias __NULL
            // string and compares it with that same string. For example, values ["a", ""] give
            // field IN ('a', '') OR coalesce(field, sentinel) = sentinel. Null or "null" adds OR
            // IS NULL instead. notin mirrors both with AND and the negated tests. Because the
            // first starts arm already takes String, the second starts/ends arm only reaches ends
            // on String.
            Expr result = (filterType, dataType) switch {
                (FilterType.eq, _) => builder.Equal(field, firstValue),
                (FilterType.neq, _) => builder.NotEqual(field, firstValue),
                (FilterType.@in, _) => 
                    values.Contains("") ? builder.Or(builder.In(field, builder.Tuple(expressions)), builder.Equal(builder.Coalesce(field, builder.String($"\"{columnAlias}\"__NULL")), builder.String($"\"{columnAlias}\"__NULL"))) :
                    (values.Contains("null") || values.Contains(null) ? builder.Or(builder.In(field, builder.Tuple(expressions)), builder.IsNull(field)) :
                    builder.In(field, builder.Tuple(expressions))),
                (FilterType.notin, _) =>
                    values.Contains("") ? builder.And(builder.NotIn(field, builder.Tuple(expressions)), builder.NotEqual(builder.Coalesce(field, builder.String($"\"{columnAlias}\"__NULL")), builder.String($"\"{columnAlias}\"__NULL"))) :
                    (values.Contains("null") || values.Contains(null) ? builder.And(builder.NotIn(field, builder.Tuple(expressions)), builder.IsNotNull(field)) :
                    builder.NotIn(field, builder.Tuple(expressions))),
                _ when filterType.IsCompareFilter() && isNotStringAndNotSpatial(dataType) => filterType switch {
                    FilterType.between => builder.Between(field, firstValue, secondValue),
                    FilterType.lt => builder.LessThen(field, firstValue),
                    FilterType.gt => builder.GreaterThen(field, firstValue),
                    FilterType.lteq => builder.LessEqualThen(field, firstValue),
                    FilterType.gteq => builder.GreaterEqualThen(field, firstValue),
                },
                (FilterType.like, DataSetFieldDataType.String) => builder.ILike(field, firstValue),
                (FilterType.like, DataSetFieldDataType.DateTime or DataSetFieldDataType.Date or DataSetFieldDataType.Time) =>
                    builder.ILike(builder.DateToStringFormated(field, dataPatternMapping[dataType](DataSourceType.Clickhouse)), firstValue),
                (FilterType.starts, DataSetFieldDataType.Numeric or DataSetFieldDataType.String) => builder.ILike(builder.ToString(field), firstValue),
                (FilterType.starts or FilterType.ends, DataSetFieldDataType.String) => builder.ILike(field, firstValue),
                (FilterType.notlike or FilterType.notstarts or FilterType.notends, DataSetFieldDataType.String) => builder.NotILike(field, firstValue),
                (FilterType.notnullstrict, _) => builder.And(builder.IsNotNull(field), builder.NotEqual(builder.ToString(field), builder.String(""))),
                (FilterType.isnull, _) => builder.Or(builder.IsNull(field), builder.Equal(builder.ToString(field), builder.String(""))),
                (FilterType.@notnull, _) => builder.IsNotNull(field),
                _ => throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported")
            };
            // The parentheses keep the filter intact when the caller joins several filters with
            // AND or OR.
            return "(" + result.Expression + ")";
        }

        public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query) {
            // Positive offset with no limit, or a limit of zero or less, sets the limit to 5000.
            // For example, offset 100 and limit null give a limit of 5000 with offset 100. A null
            // offset makes the comparison false, so the limit is left unchanged.
            bool special = offset > 0 && (limit == null || limit <= 0);
            if (special) limit = 5000;
            return base.ConstructLimitOffsetPart(limit, offset, query);
        }

        public override async Task<AbstractQueryConstructor> GetQueryConstructorAsync(QueryConstructorDataDTO queryConstructorData) {
            // For Raw and Shadow relationship types, each specialised constructor prepares its
            // data and reports whether it applies. The first that applies is returned; if neither
            // applies, the base class chooses.
            if (queryConstructorData.ApplicationDataContainer.UsedRelationshipType == RelationshipTypeUsedInModel.Raw ||
                queryConstructorData.ApplicationDataContainer.UsedRelationshipType == RelationshipTypeUsedInModel.Shadow) {
                RootMeasureQueryConstructor queryConstructor = new(queryConstructorData);
                if (await queryConstructor.PrepareDataAndCheckApplicabilityAsync()) return queryConstructor;
                LeftJoinPriorityQueryConstructor leftJoinPriorityConstructor = new(queryConstructorData);
                if (await leftJoinPriorityConstructor.PrepareDataAndCheckApplicabilityAsync()) return leftJoinPriorityConstructor;
                return await base.GetQueryConstructorAsync(queryConstructorData);
            }

            // Every other relationship type gets the shadow-table constructor. Its applicability
            // result is ignored, but its preparation still runs before it is returned.
            ShadowTableQueryConstructor shadowTableQueryConstructor = new(queryConstructorData);
            await shadowTableQueryConstructor.PrepareDataAndCheckApplicabilityAsync();
            return shadowTableQueryConstructor;
        }

        /// <summary>
        /// Reads the inner quantile query as the subquery BoxInnerQuery. Min takes the larger of
        /// the IQR bound and the real minimum, and Max the smaller of the IQR bound and the real
        /// maximum, so whiskers never pass the data. For example, Q1 10, Q3 20 and mustache 1.5
        /// give Q0IQR -5; with Q0 2, Min is 2.
        /// </summary>
        private QueryBuilder ConstructBoxMainQuery(IReadOnlyQuery innerQuery) {
            QueryBuilder mainQueryBuilder = new(this);
            mainQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Median"));
            mainQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Q1"));
            mainQueryBuilder.AddSelectElement(ExpressionBuilder.Field("Q3"));
            mainQueryBuilder.AddSelectElement("IF(\"BoxInnerQuery\".\"Q0IQR\" > \"BoxInnerQuery\".\"Q0\", \"BoxInnerQuery\".\"Q0IQR\", \"BoxInnerQuery\".\"Q0\")", ExpressionBuilder.Field("Min"));
            mainQueryBuilder.AddSelectElement("IF(\"BoxInnerQuery\".\"Q4IQR\" > \"BoxInnerQuery\".\"Q4\", \"BoxInnerQuery\".\"Q4\", \"BoxInnerQuery\".\"Q4IQR\")", ExpressionBuilder.Field("Max"));
            mainQueryBuilder.FromPart = $"FROM ({innerQuery.StringRepresentation}) AS {ExpressionBuilder.Field("BoxInnerQuery")}";
            return mainQueryBuilder;
        }

        public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dashboardItemQueryAlias, double mustache) {
            var innerQueryBuilder = ConstructBoxInnerQuery(measure, dashboardItemQueryAlias, mustache);
            return ConstructBoxMainQuery(innerQueryBuilder);
        }

        /// <summary>
        /// Adds the dimension to the inner query and groups by it, giving one row of statistics per
        /// dimension value. For dates the inner FROM is aliased ConvertedQuery, so the dimension is
        /// read from there. The already-quoted dimensionAlias is then carried into the outer
        /// select.
        /// </summary>
        public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias, double mustache) {
            dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
            var innerQueryBuilder = ConstructBoxInnerQuery(measure, dashboardItemQueryAlias, mustache);
            dashboardItemQueryAlias = measure.IsDate() ? "ConvertedQuery" : dashboardItemQueryAlias;
            innerQueryBuilder.AddSelectElement($"{ExpressionBuilder.Field(dashboardItemQueryAlias)}.{dimensionAlias}", dimensionAlias);
            innerQueryBuilder.GroupByPart = $"GROUP BY {dimensionAlias}";
            QueryBuilder mainQueryBuilder = ConstructBoxMainQuery(innerQueryBuilder);
            mainQueryBuilder.AddSelectElement(dimensionAlias);

            return mainQueryBuilder;
        }

        /// <summary>
        /// Joins the dashboard item rows to a relation named BoxQuery on the dimension. It keeps
        /// values outside BoxQuery's Min..Max and groups them per dimension into arrays of values
        /// and matching sub-dimension names. Dates are compared as Unix timestamps because the box
        /// query measures them that way.
        /// </summary>
        public override QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias, string subDimensionAlias, string dashboardItemQueryAlias) {
            string measureQueryAlias = ExpressionBuilder.Field(measure.Title);
            dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
            subDimensionAlias = ExpressionBuilder.Field(subDimensionAlias);
            dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

            QueryBuilder queryBuilder = new(this);
            queryBuilder.AddSelectElement($"{dashboardItemQueryAlias}.{dimensionAlias}", dimensionAlias);
            queryBuilder.AddSelectElement($"groupArray({measureQueryAlias})", ExpressionBuilder.Field("Emissions"));
            queryBuilder.AddSelectElement($"groupArray({subDimensionAlias})", ExpressionBuilder.Field("Names_Emissions"));

            queryBuilder.FromPart = $"FROM {dashboardItemQueryAlias} JOIN {ExpressionBuilder.Field("BoxQuery")} ON " +
                $"{ExpressionBuilder.Field("BoxQuery")}.{dimensionAlias} = {dashboardItemQueryAlias}.{dimensionAlias}";
            var left = measure.IsDate() ? $"toUnixTimestamp({dashboardItemQueryAlias}.{measureQueryAlias})" : $"{dashboardItemQueryAlias}.{measureQueryAlias}";
            queryBuilder.WherePart = $"WHERE {left} NOT BETWEEN {ExpressionBuilder.Field("BoxQuery")}.{ExpressionBuilder.Field("Min")} AND " +
                $"{ExpressionBuilder.Field("BoxQuery")}.{ExpressionBuilder.Field("Max")}";
            queryBuilder.GroupByPart = $"GROUP BY {dimensionAlias}";

            return queryBuilder;
        }

        /// <summary>
        /// The dimensionless box query aggregates without GROUP BY and yields one row. A cross join
        /// with BoxQuery therefore attaches the same Min and Max to every row. Outliers and their
        /// dimension values are collected into a single pair of arrays.
        /// </summary>
        public override QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias) {
            string measureQueryAlias = ExpressionBuilder.Field(measure.Title);
            dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
            dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

            QueryBuilder queryBuilder = new(this);
            queryBuilder.AddSelectElement($"groupArray({measureQueryAlias})", ExpressionBuilder.Field("Emissions"));
            queryBuilder.AddSelectElement($"groupArray({dimensionAlias})", ExpressionBuilder.Field("Names_Emissions"));

            queryBuilder.FromPart = $"FROM {dashboardItemQueryAlias} CROSS JOIN {ExpressionBuilder.Field("BoxQuery")} ";
            var left = measure.IsDate() ? $"toUnixTimestamp({dashboardItemQueryAlias}.{measureQueryAlias})" : $"{dashboardItemQueryAlias}.{measureQueryAlias}";
            queryBuilder.WherePart = $"WHERE {left} NOT BETWEEN {ExpressionBuilder.Field("BoxQuery")}.{ExpressionBuilder.Field("Min")} AND " +
                $"{ExpressionBuilder.Field("BoxQuery")}.{ExpressionBuilder.Field("Max")}";

            return queryBuilder;
        }

        /// <summary>
        /// Dates are converted to Unix timestamps in a ConvertedQuery subquery under a "Casted"
        /// alias, so quantiles run on numbers. Other measures are cast to Float64.
        /// quantileExactInclusive at 0, 0.25, 0.5, 0.75 and 1 yields the minimum, quartiles, median
        /// and maximum.
        /// </summary>
        private QueryBuilder ConstructBoxInnerQuery(DataConfigItemProperties measure, string dashboardItemQueryAlias, double mustache) {
            QueryBuilder queryBuilder = new(this);
            dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);
            string measureAlias;
            string left;

            if (measure.IsDate()) {
                measureAlias = ExpressionBuilder.Field($"{measure.Title}Casted");
                left = $"{ExpressionBuilder.Field($"ConvertedQuery")}.{measureAlias}";

            } else {
                measureAlias = ExpressionBuilder.Field(measure.Title);
                left = $"toFloat64({$"{dashboardItemQueryAlias}.{measureAlias}"})";
            }

            queryBuilder.AddSelectElement($"quantileExactInclusive({"0.5"})({left})", ExpressionBuilder.Field("Median"));
            queryBuilder.AddSelectElement($"quantileExactInclusive({"0.25"})({left})", ExpressionBuilder.Field("Q1"));
            queryBuilder.AddSelectElement($"quantileExactInclusive({"0.75"})({left})", ExpressionBuilder.Field("Q3"));
            queryBuilder.AddSelectElement($"quantileExactInclusive({"0"})({left})", ExpressionBuilder.Field("Q0"));
            queryBuilder.AddSelectElement($"quantileExactInclusive({"1"})({left})", ExpressionBuilder.Field("Q4"));
            // The IQR bounds reuse the Q1 and Q3 aliases from the same SELECT. The mustache factor
            // is formatted with en-US so it always has a dot decimal separator, e.g. 1.5 rather
            // than 1,5, which would break the SQL.
            queryBuilder.AddSelectElement($"{ExpressionBuilder.Field("Q1")} - {mustache.ToString(new CultureInfo("en-US"))} * " +
                $"({ExpressionBuilder.Field("Q3")} - {ExpressionBuilder.Field("Q1")})", ExpressionBuilder.Field("Q0IQR"));
            queryBuilder.AddSelectElement($"{ExpressionBuilder.Field("Q3")} + {mustache.ToString(new CultureInfo("en-US"))} * " +
                $"({ExpressionBuilder.Field("Q3")} - {ExpressionBuilder.Field("Q1")})", ExpressionBuilder.Field("Q4IQR"));

            // SELECT * keeps every original column, so the dimension variant can still read the
            // dimension from ConvertedQuery next to the converted measure.
            if (measure.IsDate()) {
                string selectClause = $"toUnixTimestamp({dashboardItemQueryAlias}.{ExpressionBuilder.Field(measure.Title)})";
                queryBuilder.FromPart = $"FROM (SELECT *, {selectClause} AS {measureAlias} FROM {dashboardItemQueryAlias}) AS {ExpressionBuilder.Field("ConvertedQuery")}";
            } else {
                queryBuilder.FromPart = $"FROM {dashboardItemQueryAlias}";
            }

            return queryBuilder;
        }
    }
}
