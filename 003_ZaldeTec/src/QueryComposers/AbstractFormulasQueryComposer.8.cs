/*
 * Builds, for each formula item, a one-row SQL snippet wrapped in a CTEBuilder that reports either
 * the values picked in a dashboard filter on a field or how many are picked. Both methods walk the
 * formula items in order and resolve the field through GetField. They then look up a matching
 * filter in DataConfigAdditional's original filter groups and choose a SELECT from that filter's
 * state. When the number of distinct field values is needed, they await GetCountDistinctQueryAsync
 * with the item's row-level filter groups. Each builder maps the expression's UId to the quoted
 * column alias and registers one CTE under an alias derived from AliasExpression.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.QueryComposers
{
    /// <summary>
    /// Represent abstract formulas query
    /// </summary>
    public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
    {
        /// <summary>
        /// Bake query for GetFieldSelection callback or FieldSelection method
        /// </summary>
        /// <param name="formulaItemList"></param>
        /// <returns></returns>
        public async Task<List<CTEBuilder>> GetCallbackGetFieldSelectionQueryAsync(List<FormulaItem> formulaItemList)
        {
            using TraceEventsLogScope<TraceEventsLog> TraceEventsLogScope = TraceEventsLogger.DeriveTraceEventsLogScope("Construction GetFieldSelection query");

            // Holds one builder per formula item, in input order; an empty input list gives an
            // empty result.
            List<CTEBuilder> cteBuilders = [];

            foreach (var formulaItem in formulaItemList)
            {
                // Only the first entry of FormulaItemValue is read, and the cast throws if that
                // entry does not implement IGetFieldSelectionExpressionProperties.
                var expressionProperties = (IGetFieldSelectionExpressionProperties)formulaItem.FormulaItemValue.First();

                var entityField = GetField(expressionProperties.Field, expressionProperties.DataSet);

                // Only Standard-category filters match here, and the first match across all groups
                // wins; if DataConfigAdditional or its groups are null the result is null.
                var dataConfigItem = DataConfigAdditional?.OriginalDataFilterGroups?
                    .SelectMany(s => s.DataFilters).FirstOrDefault(w => w.Properties.Id == entityField.Id && w.Properties.FilterCategory == FilterCategory.Standard);

                string dataFieldAlias = DatabaseQueryHandler.QuoteIdentifier(FormulaHelper.AliasNameForGetFieldSelection());
                QueryBuilder queryBuilder;

                if (dataConfigItem == null)
                {
                    // With no matching filter the column holds the literal '-'.
                    queryBuilder = new(DatabaseQueryHandler, $" {"SELECT"} '{"-"}' {"AS"} {dataFieldAlias}");
                }
                else if (dataConfigItem.Properties.FilterType == FilterType.MultiSelect && (dataConfigItem.Properties.Values == null || dataConfigItem.Properties.Values.Count == 0))
                {
                    // A multi-select filter with no values yields the literal 'ALL'.
                    queryBuilder = new(DatabaseQueryHandler, $" {"SELECT"} 'ALL' {"AS"} {dataFieldAlias}");
                }
                else
                {
                    var countValues = dataConfigItem.Properties.Values.Count;

                    // Example: with MaxValues 3 and 5 values selected, the values are not spelled
                    // out. The column text is built by GetFieldSelectionFormattedSqlQuery from the
                    // distinct-count subquery, the selected count and whether the filter is
                    // multi-select.
                    if (countValues > expressionProperties.MaxValues)
                    {
                        var cteCountDistinctColumnAlias = DatabaseQueryHandler.QuoteIdentifier(FormulaHelper.GetFieldSelectionCountAlias(expressionProperties.AliasExpression));
                        var countDistinctQueryBuilder = await GetCountDistinctQueryAsync(cteCountDistinctColumnAlias, entityField.Id, formulaItem.RlsDataFilterGroups);

                        string query = GetFieldSelectionFormattedSqlQuery(cteCountDistinctColumnAlias, countValues, dataFieldAlias, countDistinctQueryBuilder, dataConfigItem.Properties.FilterType == FilterType.MultiSelect);

                        // Wrapping the formatted query as a derived table lets the outer SELECT
                        // expose only the alias column.
                        queryBuilder = new(DatabaseQueryHandler, $" {"SELECT"} {dataFieldAlias} {"FROM"} ({query}) {"AS"} {DatabaseQueryHandler.QuoteIdentifier("getFieldAlias2")} ");
                    }
                    else
                    {
                        // Doubling single quotes keeps the joined text inside one SQL string
                        // literal; values O'Neil and Ray with separator ", " become O''Neil, Ray.
                        var valuesString = string.Join(expressionProperties.Separator, dataConfigItem.Properties.Values).Replace("'", "''");
                        if (dataConfigItem.Properties.FilterType == FilterType.MultiSelect)
                        {
                            // For multi-select the SQL || operator prefixes the text, so values A
                            // and B with separator ", " give the column value NOT A, B.
                            queryBuilder = new(DatabaseQueryHandler, $"{"SELECT"} '{"NOT"} ' || '{valuesString}' {"AS"} {dataFieldAlias}");
                        }
                        else
                        {
                            queryBuilder = new(DatabaseQueryHandler, $"{"SELECT"} '{valuesString}' {"AS"} {dataFieldAlias}");
                        }
                    }
                }

                // The same alias names the CTE and is stored as CteAlias, which the trace log
                // below reports.
                var formulaCteColumnAlias = FormulaHelper.CteAliasForGetFieldSelection(expressionProperties.AliasExpression);
                var sqm = new CTEBuilder(DatabaseQueryHandler)
                {
                    UidSelectArguments = new()
                    {
                        { expressionProperties.UId, dataFieldAlias }
                    },
                    FormulaItemList = [formulaItem],

                    CteAlias = formulaCteColumnAlias,
                };

                sqm.AddCte(formulaCteColumnAlias, queryBuilder);
                cteBuilders.Add(sqm);
            }

            // Logs the number of builders and their CTE aliases, comma-separated.
            TraceEventsLogScope.Log($"Total subqueries {cteBuilders.Count}: [{string.Join(",", cteBuilders.Select(sqm => sqm.CteAlias))}]");

            return cteBuilders;
        }

        /// <summary>
        /// Bake query for GetCountSelected callback or GetCountSelected method
        /// </summary>
        /// <param name="formulaItemList"></param>
        /// <returns></returns>
        public async Task<List<CTEBuilder>> GetCallbackGetCountSelectedQueryAsync(List<FormulaItem> formulaItemList)
        {
            using TraceEventsLogScope<TraceEventsLog> TraceEventsLogScope = TraceEventsLogger.DeriveTraceEventsLogScope("Construction GetCountSelected query");

            List<CTEBuilder> cteBuilders = [];

            foreach (var formulaItem in formulaItemList)
            {
                // As above, only the first FormulaItemValue entry is used and the cast throws on
                // any other properties type.
                var expressionProperties = (IGetSelectedCountExpressionProperties)formulaItem.FormulaItemValue.First();

                var entityField = GetField(expressionProperties.Field, expressionProperties.DataSet);

                // Unlike the field-selection lookup, filters of any category match here, again
                // taking the first one with the field's Id.
                var dataConfigItem = DataConfigAdditional?.OriginalDataFilterGroups?
                    .SelectMany(s => s.DataFilters).FirstOrDefault(w => w.Properties.Id == entityField.Id);

                string dataFieldAlias = DatabaseQueryHandler.QuoteIdentifier(FormulaHelper.AliasNameForGetSelectedCount());
                QueryBuilder queryBuilder;

                if (dataConfigItem == null)
                {
                    // A field with no matching filter counts as zero selected.
                    queryBuilder = new(DatabaseQueryHandler, $" {"SELECT"} 0 {"AS"} {dataFieldAlias}");
                }
                else if (dataConfigItem.Properties.FilterType == FilterType.MultiSelect && (dataConfigItem.Properties.Values == null || dataConfigItem.Properties.Values.Count == 0))
                {
                    // A multi-select filter with no values is reported as the full distinct-value
                    // count, read from the count column of the subquery.
                    var countDistinctQueryBuilder = await GetCountDistinctQueryAsync("count", entityField.Id, formulaItem.RlsDataFilterGroups);
                    queryBuilder = new(DatabaseQueryHandler, $"{"SELECT"} {DatabaseQueryHandler.QuoteIdentifier("count")} {"AS"} {dataFieldAlias} {"FROM"} ({countDistinctQueryBuilder.OuterQuery}) as \"outerQueryTitle\" ");
                }
                else if (dataConfigItem.Properties.FilterType == FilterType.MultiSelect)
                {
                    var countDistinctQueryBuilder = await GetCountDistinctQueryAsync("count", entityField.Id, formulaItem.RlsDataFilterGroups);
                    // For a multi-select the listed values are subtracted from the distinct count;
                    // 10 distinct values with 3 listed gives 7.
                    queryBuilder = new(DatabaseQueryHandler, $"{"SELECT"} {DatabaseQueryHandler.QuoteIdentifier("count")} - {dataConfigItem.Properties.Values.Count} {"AS"} {dataFieldAlias} {"FROM"} ({countDistinctQueryBuilder.OuterQuery}) as \"outerQueryTitle\" ");
                }
                else
                {
                    // Any other filter type reports how many values are listed.
                    queryBuilder = new(DatabaseQueryHandler, $" {"SELECT"} {dataConfigItem.Properties.Values.Count} {"AS"} {dataFieldAlias}");
                }

                var formulaCteColumnAlias = FormulaHelper.CteAliasForGetSelectedCount(expressionProperties.AliasExpression);
                var sqm = new CTEBuilder(DatabaseQueryHandler)
                {
                    UidSelectArguments = new()
                    {
                        { expressionProperties.UId, dataFieldAlias }
                    },
                    FormulaItemList = [formulaItem],

                    CteAlias = formulaCteColumnAlias,
                };

                sqm.AddCte(formulaCteColumnAlias, queryBuilder);
                cteBuilders.Add(sqm);
            }

            // An empty list only changes the log message; the empty list is still returned.
            if (cteBuilders?.Count == 0 || cteBuilders == null)
            {
                TraceEventsLogScope.Log("No resulting queries");
            }
            else
            {
                // Each subquery is logged with its index, CTE alias and string representation,
                // separated by a line holding ---.
                TraceEventsLogScope.Log("Result queries: " + string.Join(Environment.NewLine + "---" + Environment.NewLine, cteBuilders.Select((sqm, i) => $"Subquery {i} '{sqm.CteAlias}'{Environment.NewLine}{sqm.StringRepresentation}")));
            }

            return cteBuilders;
        }
    }
}
