/*
 * Builds PostgreSQL SQL text for dashboard data: filter predicates for one column, box-plot
 * statistics queries, and outlier ("emissions") queries. GetFilterExpression picks a predicate
 * from the pair of filter type and data type, builds it with a PostgresExpressionBuilder, and
 * returns it as parenthesised text. The box queries nest two QueryBuilder objects. The inner one
 * computes percentiles and whisker bounds, and the outer one clamps those bounds to the observed
 * extremes. The emissions queries refer to a relation named "BoxQuery" that they never build, so
 * the surrounding SQL must provide one under that name with "Min" and "Max" columns.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DatabaseQueryHandlers.Implementation;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.DatabaseQueryHandlers.Implementation
{
    public class PostgreSQLDatabaseQueryHandler : AbstractDatabaseQueryHandler
    {
        /// <summary>
        /// Shared builder that the ExpressionBuilder property exposes and that the box and
        /// emissions methods use for quoting. GetFilterExpression creates its own builder instead.
        /// </summary>
        private readonly PostgresExpressionBuilder nbs = new PostgresExpressionBuilder();

        public PostgreSQLDatabaseQueryHandler(ICultureService cultureService, DataHandlerSettings settings) 
            : base(cultureService, settings)
        {
        }

        public override DataSourceType Type => DataSourceType.PostgreSQL;

        public override string DbmsName => "PostgreSQL";

        public override PostgresExpressionBuilder ExpressionBuilder => nbs;

        /// <summary>
        /// Construit une expression PostgreSQL pour filtrer la colonne <paramref name="columnAlias"/>
        /// selon le type de DataSet (Models/SQL), le type de filtre (<paramref name="filterType"/>)
        /// et le type de donnée (<paramref name="dataType"/>).
        /// 
        /// Valeurs nulles : pour les filtres de liste, si values contient "" ou "null", la condition couvre aussi les valeurs NULL.
        /// </summary>
        public override string GetFilterExpression(
            int fieldId,
            FilterType filterType,
            List<string> values,
            string columnAlias,
            DataSetFieldDataType dataType,
            int dsId,
            QueryConstructionMode filterMode)
        {
            // In Model mode the caller's alias is replaced by a generated column name; for
            // example, dsId 3 and fieldId 12 give "ds3_12".
            if (filterMode == QueryConstructionMode.Model)
            {
                columnAlias = $"ds{dsId}_{fieldId}";
            }

            var builder = new PostgresExpressionBuilder();
            Expr expression;

            var formatMap = new Dictionary<DataSetFieldDataType, Func<DataSourceType, string>>
            {
                [DataSetFieldDataType.DateTime] = CultureService.GetDateTimePattern,
                [DataSetFieldDataType.Time] = CultureService.GetTimePattern,
                [DataSetFieldDataType.Date] = CultureService.GetDatePattern,
            };

            var column = builder.Field(columnAlias);
            // Pattern filters turn each value into a LIKE pattern string, and the pattern depends
            // on filterType. For other filters, null or "null" in any letter case becomes SQL
            // NULL, and anything else becomes a literal typed by dataType. Select is deferred, so
            // the lambda runs again each time literals is enumerated below.
            var literals = values
                .Select(v =>
                {
                    var literal = filterType.IsPatternFilter()
                            ? builder.String(filterType.BuildSqlLikePattern(v))
                            : v?.ToLower() == "null" || v == null
                                ? builder.Null()
                                : builder.Literal(dataType, v);

                    return literal;
                });
            // The first value is the operand for single-value filters, and the second is the upper
            // bound for between. If values has fewer items, the missing ones are the default
            // value.
            var from = literals.FirstOrDefault();
            var to = literals.Skip(1).FirstOrDefault();
            // String columns are cast to text so that equality, IN and ILIKE all compare text.
            if (dataType == DataSetFieldDataType.String)
            {
                column = builder.CastToString(column);
            }

            // Ordering comparisons are allowed for every data type except Boolean and String.
            var canCompare = (DataSetFieldDataType type) => type != DataSetFieldDataType.Boolean && type != DataSetFieldDataType.String;
            switch (filterType)
            {
                case FilterType.eq:
                    expression = builder.Equal(column, from);
                    break;
                case FilterType.neq:
                    expression = builder.NotEqual(column, from);
                    break;
                // For date and time types, like formats the column with the culture pattern for
                // PostgreSQL before matching case-insensitively. This lets the pattern match the
                // text form of the value rather than its internal form.
                case FilterType.like when dataType == DataSetFieldDataType.DateTime:
                    expression = builder.ILike(builder.ToStringFormated(column, CultureService.GetDateTimePattern(DataSourceType.PostgreSQL)), from);
                    break;
                case FilterType.like when dataType == DataSetFieldDataType.Date:
                    expression = builder.ILike(builder.ToStringFormated(column, CultureService.GetDatePattern(DataSourceType.PostgreSQL)), from);
                    break;
                case FilterType.like when dataType == DataSetFieldDataType.Time:
                    expression = builder.ILike(builder.ToStringFormated(column, CultureService.GetTimePattern(DataSourceType.PostgreSQL)), from);
                    break;
                // starts on Numeric or Decimal matches the pattern against the number's text form.
                case FilterType.starts when dataType == DataSetFieldDataType.Numeric || dataType == DataSetFieldDataType.Decimal:
                    expression = builder.ILike(builder.CastToString(column), from);
                    break;
                // These three filters share ILIKE and differ only in the pattern that
                // BuildSqlLikePattern produced from filterType. Other pairs of pattern filter and
                // type fall through to the later cases, and then to the exception.
                case FilterType.like when dataType == DataSetFieldDataType.String:
                case FilterType.starts when dataType == DataSetFieldDataType.String:
                case FilterType.ends when dataType == DataSetFieldDataType.String:
                    expression = builder.ILike(column, from);
                    break;
                case FilterType.notlike when dataType == DataSetFieldDataType.String:
                case FilterType.notstarts when dataType == DataSetFieldDataType.String:
                case FilterType.notends when dataType == DataSetFieldDataType.String:
                    expression = builder.NotILike(column, from);
                    break;
                // isnull treats both SQL NULL and an empty text form as "null". notnullstrict
                // excludes both, while notnull excludes only NULL.
                case FilterType.isnull:
                    expression = builder.Or( builder.IsNull(column), builder.Equal(builder.ToString(column), builder.String("")));
                    break;
                case FilterType.notnullstrict:
                    expression = builder.And(builder.IsNotNull(column), builder.NotEqual(builder.ToString(column), builder.String("")));
                    break;
                case FilterType.@notnull:
                    expression = builder.IsNotNull(column);
                    break;
                // When the list holds "", "null" or null, an OR IS NULL is added, because IN never
                // matches a NULL column.
                case FilterType.@in:
                    if (values.Contains("") || values.Contains("null") || values.Contains(null))
                    {
                        expression = builder.Or(builder.In(column, builder.Tuple(literals)), builder.IsNull(column));
                    } 
                    else
                    {
                        expression = builder.In(column, builder.Tuple(literals));
                    }

                    break;
                // When the list holds a null marker, the NOT IN test is also required to hold for
                // a non-NULL column.
                case FilterType.notin:
                    if (values.Contains("") || values.Contains("null") || values.Contains(null))
                    {
                        expression = builder.And(builder.NotIn(column, builder.Tuple(literals)), builder.IsNotNull(column));
                    }
                    else
                    {
                        expression = builder.NotIn(column, builder.Tuple(literals));
                    }

                    break;
                // Only reached when no earlier case matched, for compare filters on comparable
                // types. between uses both from and to, and the others use only from. The switch
                // expression has no default arm, so any other compare filter throws a
                // SwitchExpressionException.
                case var _ when filterType.IsCompareFilter() && canCompare(dataType):
                    expression = filterType switch
                    {
                        FilterType.between => builder.Between(column, from, to),
                        FilterType.lt => builder.LessThen(column, from),
                        FilterType.gt => builder.GreaterThen(column, from),
                        FilterType.lteq => builder.LessEqualThen(column, from),
                        FilterType.gteq => builder.GreaterEqualThen(column, from)
                    };
                    break;
                // Any pair of filter type and data type not handled above throws
                // NotSupportedException.
                default:
                    throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported");
            }

            // The parentheses keep the predicate intact when a caller combines it with AND or OR.
            return $"({expression.Expression})";

        }
        /// <summary>
        /// Builds the single-level statistics query. percentile_cont gives the minimum (Q0), Q1,
        /// the median, Q3 and the maximum (Q4), plus the whisker bounds Q1 - mustache*IQR and Q3 +
        /// mustache*IQR. For example, Q1=10, Q3=20 and mustache=1.5 give IQR=10, Q0IQR=-5 and
        /// Q4IQR=35.
        /// </summary>
        private QueryBuilder ConstructBoxInnerQuery(DataConfigItemProperties measure, string dashboardItemQueryAlias, double mustache)
        {
            var query = new QueryBuilder(this);

            // The alias is quoted once here and reused both as the FROM source and as the column
            // qualifier.
            dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);
            string selectElementFormat = "percentile_cont({0}) WITHIN GROUP (ORDER BY {1})";
            string sqlColumn;
            string selectElementSource;
            // Date measures are read from a derived table "ConvertedQuery" with an added column
            // Title+"Casted" holding epoch seconds. The percentiles are therefore computed on
            // numbers, and the results are in seconds.
            if (measure.IsDate())
            {
                sqlColumn = ExpressionBuilder.Field(measure.Title + "Casted");
                selectElementSource = QuoteIdentifier("ConvertedQuery") + "." + sqlColumn;
            }
            else
            {
                sqlColumn = ExpressionBuilder.Field(measure.Title);
                selectElementSource = dashboardItemQueryAlias + "." + sqlColumn;
            }

            var medianSelectElement = string.Format(selectElementFormat, "0.5", selectElementSource);
            var q1SelectElement = string.Format(selectElementFormat, "0.25", selectElementSource);
            var q3SelectElement = string.Format(selectElementFormat, "0.75", selectElementSource);
            var q0SelectElement = string.Format(selectElementFormat, "0", selectElementSource);
            var q4SelectElement = string.Format(selectElementFormat, "1", selectElementSource);

            query.AddSelectElement(medianSelectElement, ExpressionBuilder.Field("Median"));
            query.AddSelectElement(q1SelectElement, ExpressionBuilder.Field("Q1"));
            query.AddSelectElement(q3SelectElement, ExpressionBuilder.Field("Q3"));
            query.AddSelectElement(q0SelectElement, ExpressionBuilder.Field("Q0"));
            query.AddSelectElement(q4SelectElement, ExpressionBuilder.Field("Q4"));

            var iqr = $"({q3SelectElement} - {q1SelectElement})";
            // The en-US culture makes the factor print with a dot, as in 1.5. A culture that
            // prints "1,5" would produce invalid SQL here.
            var q0IqrSelectElement = $"{q1SelectElement} - {mustache.ToString(new CultureInfo("en-US"))} * {iqr}";
            query.AddSelectElement(q0IqrSelectElement, ExpressionBuilder.Field("Q0IQR"));
            var q4IqrSelectElement = $"{q3SelectElement} + {mustache.ToString(new CultureInfo("en-US"))} * {iqr}";
            query.AddSelectElement(q4IqrSelectElement, ExpressionBuilder.Field("Q4IQR"));

            // For dates, the FROM clause keeps every source column and adds the epoch column under
            // the same quoted name that the percentile expressions read.
            if (measure.IsDate())
            {
                string epochFormat = "EXTRACT (EPOCH FROM {0})";
                string epoch = string.Format(epochFormat, dashboardItemQueryAlias + "." + QuoteIdentifier(measure.Title));
                query.FromPart = $"{Keyword.FROM} ({Keyword.SELECT} *, {epoch} {Keyword.AS} {sqlColumn} {Keyword.FROM} {dashboardItemQueryAlias}) {Keyword.AS} {QuoteIdentifier("ConvertedQuery")}";
            }
            else
            {
                query.FromPart = "FROM " + dashboardItemQueryAlias;
            }

            return query;
        }

        /// <summary>
        /// Wraps the inner query and clamps the whiskers to the data. Min is the larger of Q0IQR
        /// and Q0, and Max is the smaller of Q4IQR and Q4. For example, Q0=2 and Q0IQR=-5 give
        /// Min=2, while Q4=50 and Q4IQR=35 give Max=35.
        /// </summary>
        private QueryBuilder ConstructBoxMainQuery(QueryBuilder innerQuery, DataConfigItemProperties measure)
        {
            QueryBuilder query = new QueryBuilder(this);
            query.AddSelectElement(ExpressionBuilder.Field("Median"));
            query.AddSelectElement(ExpressionBuilder.Field("Q1"));
            query.AddSelectElement(ExpressionBuilder.Field("Q3"));
            query.AddSelectElement(
                "(CASE " +
                "WHEN \"BoxInnerQuery\".\"Q0IQR\" > \"BoxInnerQuery\".\"Q0\" " +
                "THEN \"BoxInnerQuery\".\"Q0IQR\" " +
                "ELSE \"BoxInnerQuery\".\"Q0\" " +
                "END)", ExpressionBuilder.Field("Min"));
            query.AddSelectElement(
                "(CASE " +
                "WHEN \"BoxInnerQuery\".\"Q4IQR\" > \"BoxInnerQuery\".\"Q4\" " +
                "THEN \"BoxInnerQuery\".\"Q4\" " +
                "ELSE \"BoxInnerQuery\".\"Q4IQR\" " +
                "END)", ExpressionBuilder.Field("Max"));

            // The alias must be "BoxInnerQuery", because the CASE expressions above name their
            // columns through it.
            query.FromPart = $"({innerQuery.StringRepresentation}) {Keyword.AS} {QuoteIdentifier("BoxInnerQuery")}";

            return query;
        }


        /// <summary>
        /// Box statistics over all rows of the item query, producing one row with no grouping.
        /// </summary>
        public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dashboardItemQueryAlias, double mustache)
        {
            var innerQuery = ConstructBoxInnerQuery(measure, dashboardItemQueryAlias, mustache);
            var query = ConstructBoxMainQuery(innerQuery, measure);
            return query;
        }


        /// <summary>
        /// The inner query groups by the dimension so the percentiles are computed per group. The
        /// outer query selects the dimension again so each result row carries its group.
        /// </summary>
        public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias, double mustache)
        {
            var innerQuery = ConstructBoxInnerQuery(measure, dashboardItemQueryAlias, mustache);
            innerQuery.AddSelectElement(QuoteIdentifier(dimensionAlias), dimensionAlias);
            innerQuery.GroupByPart = $"GROUP BY {QuoteIdentifier(dimensionAlias)}";
            var query = ConstructBoxMainQuery(innerQuery, measure);
            query.AddSelectElement(QuoteIdentifier(dimensionAlias), dimensionAlias);

            return query;
        }


        /// <summary>
        /// Collects outliers per dimension. Each item row is joined to the "BoxQuery" row for the
        /// same dimension, only values outside [Min, Max] are kept, and the raw values and
        /// sub-dimension labels are gathered into arrays.
        /// </summary>
        public override QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias, string subDimensionAlias, string dashboardItemQueryAlias)
        {
            var column = ExpressionBuilder.Field(measure.Title);
            dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
            subDimensionAlias = ExpressionBuilder.Field(subDimensionAlias);
            dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);
            var query2 = new QueryBuilder(this);
            query2.AddSelectElement(dashboardItemQueryAlias + "." + dimensionAlias, dimensionAlias);
            String sqlColumn;
            // Date measures are compared as epoch seconds, because the box bounds were computed in
            // seconds. The arrays below still aggregate the original column.
            if (!measure.IsDate())
            {
                sqlColumn = $"{dashboardItemQueryAlias}.{column}";
            }
            else
            {
                string epochFormat = "EXTRACT (EPOCH FROM {0})";
                sqlColumn = string.Format(epochFormat, $"{dashboardItemQueryAlias}.{column}");
            }

            query2.AddSelectElement($"array_agg({dashboardItemQueryAlias}.{column})", ExpressionBuilder.Field("Emissions"));
            query2.AddSelectElement($"array_agg({dashboardItemQueryAlias}.{subDimensionAlias})", ExpressionBuilder.Field("Names_Emissions"));
            query2.FromPart = $"FROM {dashboardItemQueryAlias} " +
                              $"{Keyword.JOIN} {QuoteIdentifier("BoxQuery")} " +
                              $"{Keyword.ON} " +
                              $"{QuoteIdentifier("BoxQuery")}.{dimensionAlias} = {dashboardItemQueryAlias}.{dimensionAlias}";
            // NOT BETWEEN excludes values equal to Min or Max, so only values strictly beyond the
            // whiskers count as outliers.
            query2.WherePart =
                $"{Keyword.WHERE} " +
                $"{sqlColumn} " +
                $"{Keyword.NOT_BETWEEN} " +
                $"{QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Min")} " +
                $"{Keyword.AND} " +
                $"{QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Max")}";
            // Grouping by dimension gives one row per dimension with its two arrays.
            query2.GroupByPart = $"{Keyword.GROUP_BY} {dashboardItemQueryAlias}.{dimensionAlias}";
            return query2;
        }

        /// <summary>
        /// Variant without a dimension. The "BoxQuery" relation is cross-joined, and with no GROUP
        /// BY all outliers fall into one row. Its label array holds the dimension values of those
        /// rows.
        /// </summary>
        public override QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias)
        {

            var column = ExpressionBuilder.Field(measure.Title);
            dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
            dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);
            var query2 = new QueryBuilder(this);
            string sqlColumn;
            if (!measure.IsDate())
            {
                sqlColumn = $"{dashboardItemQueryAlias}.{column}";
            }
            else
            {
                string epochFormat = "EXTRACT (EPOCH FROM {0})";
                sqlColumn = string.Format(epochFormat, $"{dashboardItemQueryAlias}.{column}");
            }

            query2.AddSelectElement($"array_agg({dashboardItemQueryAlias}.{column})", ExpressionBuilder.Field("Emissions"));
            query2.AddSelectElement($"array_agg({dashboardItemQueryAlias}.{dimensionAlias})", ExpressionBuilder.Field("Names_Emissions"));
            query2.FromPart = $"FROM {dashboardItemQueryAlias} " +
                              $"CROSS JOIN {QuoteIdentifier("BoxQuery")} ";
            query2.WherePart =
                $"{Keyword.WHERE} " +
                $"{sqlColumn} " +
                $"{Keyword.NOT_BETWEEN} " +
                $"{QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Min")} " +
                $"{Keyword.AND} " +
                $"{QuoteIdentifier("BoxQuery")}.{QuoteIdentifier("Max")}";
            return query2;
        }
    }
}
