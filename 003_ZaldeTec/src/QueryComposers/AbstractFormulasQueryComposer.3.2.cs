/*
 * Turns a list of formula items into ordered CTE builders for ClickHouse queries, and builds the
 * group-by data configs that describe the result's dimensions. ConstructAggregationAsync goes
 * through the formulas in order and branches on each function name. Each formula adds one CTE, or
 * an inner and outer pair when the outer CTE selects from the inner one. It relies on
 * partial-class helpers for metric strings and conditional CTEs, and on FunctionManager for SQL
 * function templates. GetGroupByDataConfig maps grouping ids and titles into columns and rows for
 * pivot tables, or into a single categories list otherwise. QuoteIdentifier backtick-quotes names
 * before they go into generated SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZaldeTec.Core;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.Services;
using Microsoft.AspNetCore.Http;

using IncludeKey = System.Tuple<string, int>;
using FilterField = System.Tuple<string, int>;
using FilterList = System.Collections.Generic.List<System.Tuple<string, int>>;
using ZaldeTec.Clickhouse;
using System.Transactions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using FilterLiteralType = ZaldeTec.QueryBuilder.Enumerations.FilterLiteralType;
using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.QueryComposers
{
    public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
    {
        /// <summary>
        /// Returns null for a null list. Otherwise, in every pair it adds, the inner CTE comes
        /// before the outer CTE that selects from it, so callers must keep the list order.
        /// Arguments are read by position from the values of Args in their enumeration order, so
        /// what each index means depends on the function. The "id" entry names the aliases.
        /// </summary>
        private async Task<List<CTEBuilder>?> ConstructAggregationAsync(List<FormulaItem>? formulaItemList, string? cteAliasPrefix = null)
        {
            if (formulaItemList == null)
                return null;

            List<CTEBuilder> cteBuilderList = new(formulaItemList.Count);
            int counter = 0;
            StringBuilder sb;

            foreach (FormulaItem formulaItem in formulaItemList)
            {
                // Null entries are skipped and add nothing, so the result can be shorter than the
                // input, or empty.
                if (formulaItem == null)
                    continue;

                string functionName = formulaItem.FunctionName;
                // The copy is what the quoting, replacing and removing below change, so Args
                // itself keeps its values.
                List<object> formulaArgs = formulaItem.Args.Values.ToList();

				// For conditional aggregates, argument 2 is the metric and argument 3 must be a
				// ConditionFilterStore. Each of these formulas adds an inner CTE and an outer CTE.
				if (functionName == FormulaFunctions.conditional_sum
                    || functionName == FormulaFunctions.conditional_avg
                    || functionName == FormulaFunctions.conditional_max
                    || functionName == FormulaFunctions.conditional_min
                    || functionName == FormulaFunctions.conditional_count)
				{
                    string metricString = this.MetricString((string)formulaArgs[2], 0);

                    // The same parameter CTEs feed both the inner CTE and the outer CTE built
                    // further down.
                    List<CTEBuilder?> parameterCTEs = await this.LoadConditionalParameterCTE(metricString, formulaArgs[3]);

                    CTEBuilder innerCTEBuilder = await this.LoadConditionalInnerCTE((string)formulaArgs[2], parameterCTEs);

                    ConditionFilterStore conditionFilterStore = (ConditionFilterStore)formulaArgs[3];

                    List<IncludeFilterField> filterFields = new(conditionFilterStore.FilterFields.Length);
                    // Fills the presized list with compiled filter fields, which the enabler
                    // expression below uses.
                    compileConditionFilterFields(conditionFilterStore.FilterFields, filterFields);

                    // Adds the "<id>_enabler" column built from the compiled filters. It is the
                    // only call here that passes clearGroupBy: true.
                    innerCTEBuilder.AddResultField(
                        FormulaFunctions.conditional_filter_enabler(formulaItem.Args["id"], filterFields),
                        $"{formulaItem.Args["id"]}_enabler",
                        clearGroupBy: true);

					// Counting all rows uses the raw "*" argument and names the column
					// "<id>_result". Every other conditional function names its result after the
					// metric string of argument 2.
					if (functionName == FormulaFunctions.conditional_count && metricString == "*")
					{
						innerCTEBuilder.AddResultField(
							FormulaFunctions.conditional_filter_execeter(formulaItem.Args["id"],
								FunctionManager.Instance.GetFunction(FormulaFunctions.count)(this.GetArgForRawFormula("*"))),
							$"{formulaItem.Args["id"]}_result",
							clearGroupBy: false);
					}
					else
					{
						// without_distinct maps the conditional function name to the name of the
						// plain aggregate that FunctionManager applies to the metric.
						innerCTEBuilder.AddResultField(
							FormulaFunctions.conditional_filter_execeter(
								formulaItem.Args["id"],
								FunctionManager.Instance.GetFunction(FormulaFunctions.without_distinct(functionName))(metricString)),
							$"{this.MetricString((string)formulaArgs[2])}_result",
							clearGroupBy: false);
					}

					// The prefix "q" with id "7" gives "q_7_inner". A null prefix concatenates as
					// empty and gives "_7_inner".
					string innerCTE = cteAliasPrefix + "_" + formulaItem.Args["id"] + "_inner";

                    innerCTEBuilder.WithAlias(innerCTE);
                    cteBuilderList.Add(innerCTEBuilder);

                    // The outer CTE reads from the inner alias set just above and is added after
                    // it, which keeps the dependency order.
                    CTEBuilder cteBuilder = await this.LoadConditionalCTE(cteAliasPrefix, formulaArgs[2], parameterCTEs, innerCTE, FormulaFunctions.IsWithoutDistinct(functionName), formulaItem.Args["id"]);

                    cteBuilderList.Add(cteBuilder);
				}
                else
                {
					// parse args
					for (int i = 0; i < functionName.Length - 1; ++i)
                    {
                        // Each argument position, up to the second-to-last character of the
                        // function name, is handled by the character at that same position. '#'
                        // quotes the argument as an identifier, '%' leaves it as is, and any other
                        // character casts it to string and passes it through MetricString.
                        if (functionName.ToCharArray()[i] == '#')
                        {
                            formulaArgs[i] = QuoteIdentifier(formulaArgs[i]);
                        }
                        else if (functionName.ToCharArray()[i] == '%')
                        {
                            // numbers and strings are passed through unchanged
                        }
                        else
                        {
                            formulaArgs[i] = MetricString((string)formulaArgs[i]);
                        }
                    }

                    string groupByClause = null;
                    // For these names the last argument is read as the grouping field, quoted, and
                    // then removed from the argument list.
                    if (functionName == FormulaFunctions.count_distinct_gb || functionName == FormulaFunctions.max_gb || functionName == FormulaFunctions.min_gb || functionName == FormulaFunctions.no_function_gb)
                    {
                        sb = new StringBuilder();
                        sb.Append(" GROUP BY ");
                        sb.Append(QuoteIdentifier((string)formulaArgs.Last()));
                        groupByClause = sb.ToString();
                        formulaArgs.RemoveAt(formulaArgs.Count - 1);
                    }

                    // Arithmetic and plain aggregates become a single CTE that applies the
                    // function to all remaining arguments. A name that matches none of the
                    // branches below adds no CTE.
                    if (functionName == FormulaFunctions.div 
                        || functionName == FormulaFunctions.diff
                        || functionName == FormulaFunctions.minus
                        || functionName == FormulaFunctions.mult
                        || functionName == FormulaFunctions.plus
                        || functionName == FormulaFunctions.avg
                        || functionName == FormulaFunctions.count
                        || functionName == FormulaFunctions.sum
                        || functionName == FormulaFunctions.count_distinct
                        || functionName == FormulaFunctions.max
                        || functionName == FormulaFunctions.min
                        || functionName == FormulaFunctions.no_function)
                    {
                        // Without a prefix the alias starts with the counter value; with the
                        // prefix "q" and id "7" it is "q_7".
                        string innerCTE = cteAliasPrefix == null ? (counter + "_" + formulaItem.Args["id"]) : (cteAliasPrefix + "_" + formulaItem.Args["id"]);
                        var cteBuilder = new CTEBuilder(innerCTE)
                            .Select(FunctionManager.Instance.GetFunction(functionName)(object.Equals(formulaArgs, null) ? null : formulaArgs.ToArray()))
                            .Aliases(formulaItem.Args["id"]);
                        cteBuilderList.Add(cteBuilder);
                    }
                    else if (functionName == FormulaFunctions.if_aggr_gb)
                    {
                        // Replaces the placeholders "[0]" through "[max]" in argument 2 with
                        // FunctionManager's literal for each NullOrZeroLiteralType value with that
                        // number.
                        for (int i=0; i <= (int)NullOrZeroLiteralType.max; i++)
                            formulaArgs[1] = ((string)formulaArgs[1]).Replace("[" + i + "]", FunctionManager.Instance.NullOrZeroLiteral((NullOrZeroLiteralType)i).ToString());

                        // If argument 4 is not an integer, TryParse leaves groupingLevel at 0.
                        _ = int.TryParse((string)formulaArgs[3], out int groupingLevel);
                        groupByClause = $" GROUP BY @{formulaArgs[4]}";

                        // Index 4 is removed before index 3, so the first removal does not shift
                        // the position of the second.
                        formulaArgs.RemoveAt(4);
                        formulaArgs.RemoveAt(3);

                        var funcArgs = new List<object>();
                        // The first two arguments are each wrapped through no_function, and the
                        // results become the arguments of if_aggr_gb.
                        funcArgs.Add(FunctionManager.Instance.GetFunction(FormulaFunctions.no_function)(new object[] { formulaArgs[0] }));
                        funcArgs.Add(FunctionManager.Instance.GetFunction(FormulaFunctions.no_function)(new object[] { formulaArgs[1] }));

                        string innerCTE = cteAliasPrefix == null ? (counter + "_" + formulaItem.Args["id"]) : (cteAliasPrefix + "_" + formulaItem.Args["id"]);
                        // The CTE carries the grouping level parsed from argument 4.
                        var cteBuilder = new CTEBuilder(innerCTE)
                            .Select(FunctionManager.Instance.GetFunction(functionName)(funcArgs.ToArray()))
                            .Aliases(formulaItem.Args["id"])
                            .AssociatedWithLevelOfGrouping(groupingLevel);
                        cteBuilderList.Add(cteBuilder);
                    }
                    else if (functionName == FormulaFunctions.avg_trend_relative)
                    {
						// Arguments 2, 3 and 4 are the metric, the date field and the time group
						// name.
						TimeGroup timeGroup = EnumExtensions.AsEnum<TimeGroup>((string)formulaArgs[3]);
						string dateFieldName = (string)formulaArgs[2];
                        string metricName = (string)formulaArgs[1];
                        string innerCTE;
                        // The trend needs a time group, so TimeGroup.none ends composition with an
                        // exception whose message asks the user to choose a period.
                        if (Equals(timeGroup, TimeGroup.none))
                        {
                            throw new Exception("إضافة معادلات معقدة مبنية على تحليل الفترة الزمنية بشكل المجموع الجاري تتطلب اختيار فترة زمنية ضمن منطقة العمليات");
                        }

                        // build inner CTE
                        innerCTE = cteAliasPrefix == null ? (counter + "_" + FormulaFunctions.join("avg_trend_relative_avg", formulaItem.Args["id"])) : (cteAliasPrefix + "_" + FormulaFunctions.join("avg_trend_relative_avg", formulaItem.Args["id"]));
                        // The inner CTE averages the metric per date value under the id alias.
                        var innerCTEBuilder = new CTEBuilder(innerCTE)
                            .Select(FunctionManager.Instance.GetFunction(FormulaFunctions.avg)(metricName))
                            .Aliases(formulaItem.Args["id"])
                            .GroupBy(dateFieldName);
                        cteBuilderList.Add(innerCTEBuilder);

                        // build outer CTE
                        innerCTE = innerCTEBuilder.Alias;
                        // The window bounds go in as text: with a unit size of 3, the bounds
                        // become "3-1" and "6-1" rows preceding. avg_at_level divides the id
                        // column by anyLast over the shorter window, and avg_at_parent_level is
                        // anyLast over the longer window. The outer select gives avg_at_level
                        // times 100 divided by avg_at_parent_level.
                        var cteBuilder = new CTEBuilder(cteAliasPrefix == null ? (counter + "_" + formulaItem.Args["id"]) : (cteAliasPrefix + "_" + formulaItem.Args["id"]))
                            .Select(dateFieldName, string.Format("(avg_at_level * 100) / avg_at_parent_level", ClickHouseFunctionManager.FirstDayOfPeriodFunctionName(FormulaFunctions.timeGroupDimensions[timeGroup], dataOffset: ApplicationConstants.ClickhouseDateTimeOffset, dateFormat: ApplicationConstants.ClickhouseDateFormat))
                            )
                            .From(string.Format("(SELECT `{0}`,\r\n                                positiveZeroDivision(`{1}`, anyLast(`{1}`) OVER(PARTITION BY {2} ORDER BY `{0}` ASC ROWS BETWEEN {3} PRECEDING AND CURRENT ROW)) as avg_at_level,\r\n                                anyLast(`{1}`) OVER(PARTITION BY {2} ORDER BY `{0}` ASC ROWS BETWEEN {4} PRECEDING AND CURRENT ROW) as avg_at_parent_level\r\n                                FROM `{5}`\r\n                                )",
                                dateFieldName,
                                formulaItem.Args["id"],
                                GroupUnitSize(timeGroup),
                                GroupUnitSize(timeGroup) + "-1",
                                GroupUnitSize(timeGroup) * 2 + "-1",
                                innerCTE
                                ));
                        cteBuilderList.Add(cteBuilder);
                    }
                    else if (functionName == FormulaFunctions.avg_trend_rate)
                    {
						// Arguments 1, 2, 3 and 4 are the metric, the averaging metric, the date
						// field and the time group name.
						TimeGroup timeGroup = EnumExtensions.AsEnum<TimeGroup>((string)formulaArgs[3]);
						string dateFieldName = (string)formulaArgs[2];
                        string averageMetricName = (string)formulaArgs[1];
                        string metricName = (string)formulaArgs[0];
                        string innerCTE;
                        if (Equals(timeGroup, TimeGroup.none))
                        {
                            throw new Exception("إضافة معادلات معقدة مبنية على تحليل الفترة الزمنية بشكل نسبة المعدّل تتطلب اختيار فترة زمنية ضمن منطقة العمليات");
                        }

                        // build inner CTE
                        innerCTE = cteAliasPrefix == null ? (counter + "_" + FormulaFunctions.join("avg_trend_relative_avg", formulaItem.Args["id"])) : (cteAliasPrefix + "_" + FormulaFunctions.join("avg_trend_relative_avg", formulaItem.Args["id"]));
                        // For metric "a" and average "b", metricName2 is "a" and avgMetricName2 is
                        // DefaultMetric2. For "a" and "a", they become DefaultMetric2 and
                        // DefaultMetric, so the two names no longer collide.
                        string metricName2 = averageMetricName == metricName ? DefaultMetric2 : metricName;
                        string avgMetricName2 = metricName == metricName2 ? DefaultMetric2 : DefaultMetric;
                        // Per date, the inner CTE selects the average of the averaging metric and
                        // the median of metricName2 divided by the averaging metric. Only ratios
                        // above 0 and at most 1 are kept; every other row becomes NULL.
                        var innerCTEBuilder = new CTEBuilder(innerCTE)
                            .Select(
                                FunctionManager.Instance.GetFunction(FormulaFunctions.avg)(averageMetricName),
                                string.Format("SELECT\r\n                                @{0},\r\n                                IF(COUNT(IF(isNull(@{1}), 0, 1)), MEDIAN(IF(@{1} > 0 AND positiveZeroDivision(@{1}, @{2}) > 0 AND positiveZeroDivision(@{1}, @{2}) <= 1, positiveZeroDivision(@{1}, @{2}), NULL)), NULL) as {3}",
                                    dateFieldName,
                                    metricName2,
                                    averageMetricName,
                                    avgMetricName2
                                    )
                            )
                            .Aliases(formulaItem.Args["id"], avgMetricName2)
                            .GroupBy(dateFieldName);
                        cteBuilderList.Add(innerCTEBuilder);

                        // build outer CTE;
                        innerCTE = innerCTEBuilder.Alias;
                        // The outer value is a percentage deviation from a windowed median:
                        // (avg_at_level / median − 1) × 100. For example, a level of 0.6 against a
                        // median of 0.5 gives 20.
                        var cteBuilder = new CTEBuilder(cteAliasPrefix == null ? (counter + "_" + formulaItem.Args["id"]) : (cteAliasPrefix + "_" + formulaItem.Args["id"]))
                            .Select(dateFieldName, string.Format("((positiveZeroDivision(avg_at_level, MEDIAN(avg_at_level) OVER(PARTITION BY {1} ORDER BY `{0}` ASC ROWS BETWEEN {2} PRECEDING AND CURRENT ROW)) - 1)*100)",
                                ClickHouseFunctionManager.FirstDayOfPeriodFunctionName(FormulaFunctions.timeGroupDimensions[timeGroup], dataOffset: ApplicationConstants.ClickhouseDateTimeOffset, dateFormat: ApplicationConstants.ClickhouseDateFormat),
                                GroupUnitSize(timeGroup),
                                GroupUnitSize(timeGroup) * 2 + "-1")
                            )
                            .From(string.Format(@"(SELECT 
                                            `{0}`,
                                            IF(COUNT(IF(isNull(@{1}), 0, 1)), MEDIAN(IF(@{1} > 0 AND positiveZeroDivision(@{1}, @{2}) > 0 AND positiveZeroDivision(@{1}, @{2}) <= 1, positiveZeroDivision(@{1}, @{2}), NULL)), NULL) as avg_at_level
                                        FROM `{3}`
                                    )",
                                dateFieldName,
                                metricName,
                                averageMetricName,
                                innerCTE
                                ));
                        cteBuilderList.Add(cteBuilder);
                    }
                    else if (functionName == FormulaFunctions.avg_without_null_gb)
                    {
						// Replaces the text "NULL" in argument 2 with FunctionManager's NULL
						// literal before both arguments are wrapped through no_function.
						formulaArgs[1] = ((string)formulaArgs[1]).Replace("NULL", FunctionManager.Instance.NullOrZeroLiteral(NullOrZeroLiteralType.NULL).ToString());

						List<object> funcArgs = new List<object>();
                        funcArgs.Add(FunctionManager.Instance.GetFunction(FormulaFunctions.no_function)(new object[] { formulaArgs[0] }));
                        funcArgs.Add(FunctionManager.Instance.GetFunction(FormulaFunctions.no_function)(new object[] { formulaArgs[1] }));

                        string innerCTE = cteAliasPrefix == null ? (counter + "_" + formulaItem.Args["id"]) : (cteAliasPrefix + "_" + formulaItem.Args["id"]);
                        var cteBuilder = new CTEBuilder(innerCTE)
                            .Select(FunctionManager.Instance.GetFunction(functionName)(funcArgs.ToArray()))
                            .Aliases(formulaItem.Args["id"]);

                        cteBuilderList.Add(cteBuilder);
                    }
                }
            }

            // The list can be empty when every item was null or no branch matched.
            return cteBuilderList;
        }

        /// <summary>
        /// groupByIdArray maps grouping ids to titles. The shape of the result depends on
        /// UsedGraphType. pivotAggrDataConfigItems is used only for pivot tables.
        /// </summary>
        private Dictionary<string, DataConfig> GetGroupByDataConfig(IReadOnlyDictionary<string, DataConfig> dataConfigs, Dictionary<int, string> groupByIdArray, List<DataConfigItem> pivotAggrDataConfigItems = null)
        {
            Dictionary<string, DataConfig> result = new();
            if (UsedGraphType is GraphType.pivot_table)
            {
                List<DataConfigItem> columns = new();
                List<DataConfigItem> rows = new();

                foreach (var grouping in groupByIdArray)
                {
                    DataConfigItem dataItem = new(
                        valueType: ConfigValueType.field,
                        properties: new()
                        {
                            Id = grouping.Key,
                            Title = grouping.Value,
                        });

                    // The indexer needs "columns" and "rows" keys in dataConfigs. "columns" is
                    // checked first, and a grouping found in neither is dropped.
                    if (dataConfigs["columns"].Data.Any(d => d.Properties.Id == grouping.Key))
                    {
                        columns.Add(dataItem);
                    }
                    else if (dataConfigs["rows"].Data.Any(d => d.Properties.Id == grouping.Key))
                    {
                        rows.Add(dataItem);
                    }
                }

                result.Add("columns", new(GraphDataConfigSchemaType.dimensions, columns));
                result.Add("rows", new(GraphDataConfigSchemaType.dimensions, rows));
                // The "aggr_pivot_groupings" entry is added only when items are supplied.
                if (pivotAggrDataConfigItems != null)
                {
                    result.Add("aggr_pivot_groupings", new(GraphDataConfigSchemaType.dimensions, pivotAggrDataConfigItems));
                }
            }
            else
            {

                List<DataConfigItem> groupBy = groupByIdArray
                    .Select(pair => new DataConfigItem(
                        valueType: ConfigValueType.field,
                        properties: new()
                        {
                            Id = pair.Key,
                            Title = pair.Value,
                        }))
                    .ToList();

                // This query reads the composer's DataConfigs, not the dataConfigs parameter. It
                // adds other titles for grouped ids that occur more than once across the dimension
                // configs. For example, id 5 titled "Region" and "Area" in two configs, with the
                // grouping {5: "Region"}, adds 5/"Area".
                var configItems = DataConfigs.Values
                    .Where(conf => conf.Type == GraphDataConfigSchemaType.dimensions)
                    .SelectMany(conf => conf.Data)
                    .Where(item => groupByIdArray.ContainsKey(item.Properties.Id))
                    .GroupBy(gr => gr.Properties.Id)
                    .Where(gr => gr.Count() > 1)
                    .SelectMany(gr => gr)
                    .Where(item => !groupByIdArray.Values.Contains(item.Properties.Title))
                    .Select(item => new DataConfigItem(
                        valueType: ConfigValueType.field,
                        properties: new()
                        {
                            Id = item.Properties.Id,
                            Title = item.Properties.Title,
                        }))
                    .ToArray();

                groupBy.AddRange(configItems);

                result.Add("categories", new(GraphDataConfigSchemaType.dimensions, groupBy));
            }

            return result;
        }

        private static string QuoteIdentifier(object name)
        {
            string value = Convert.ToString(name) ?? string.Empty;
            // Backslashes are doubled before backticks are escaped, so the backslash added for a
            // backtick is not doubled again: a`b becomes `a\`b`. A null name gives an empty quoted
            // identifier.
            return "`" + value.Replace("\\", "\\\\").Replace("`", "\\`") + "`";
        }
    }
}
