/*
 * Builds one common table expression per formula item for two formula kinds: one that shows a
 * field's selected filter values as text, and one that returns how many values are selected. Both
 * methods cast the item's first value to its expression properties and resolve the field. They
 * then look up the application-category filter on that field in DataConfigAdditional's original
 * filter groups. The filter's presence, type and value count choose the SELECT text, which is
 * wrapped in a CTEBuilder keyed by the item's UId and alias. Counts over the field's whole value
 * set come from GetCountDistinctQueryAsync, scoped by the item's RlsDataFilterGroups.
 */
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.Formulas;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers
{
    public partial class AbstractFormulasQueryComposer
        : AbstractQueryComposer
    {
        #region buildGetFieldSelectionProcess
        /// <summary>
        /// Returns a list even though the signature allows null; an empty input list yields an
        /// empty list.
        /// </summary>
        public async Task<List<CTEBuilder>?> BuildGetFieldSelectionIfNecessaryAsync(List<FormulaItem> formulaItemList)
        {
            using var logScope = TraceEventsLogger.DeriveTraceEventsLogScope("Construction GetFieldSelection query");

            var cteList = new List<CTEBuilder>();

            foreach (var formulaItem in formulaItemList)
            {
                // Only the first entry of FormulaItemValue is read; First throws on an empty list,
                // and the cast throws if that entry is not a GetFieldSelection property set.
                IGetFieldSelectionExpressionProperties getFieldSelectionProperties = (IGetFieldSelectionExpressionProperties)formulaItem.FormulaItemValue.First();

                var entityField = GetField(getFieldSelectionProperties.Field, getFieldSelectionProperties.DataSet);
                // Only a filter with the same field Id and the Application category counts, and
                // the first match wins; if DataConfigAdditional or its groups are null, the result
                // is null and the '-' branch runs.
                DataConfigItem dataConfigItem = DataConfigAdditional?.OriginalDataFilterGroups?.SelectMany(s => s.DataFilters)
                    .FirstOrDefault(w => w.Properties.Id == entityField.Id && w.Properties.FilterCategory == FilterCategory.Application)!;

                var aliasColumn = DatabaseQueryHandler.QuoteIdentifier(FormulaHelper.AliasNameForGetFieldSelection());

                QueryBuilder subquery;

                if (dataConfigItem == null)
                {
                    // No filter on the field means nothing was chosen, so the column is the
                    // literal '-'.
                    subquery = new QueryBuilder(DatabaseQueryHandler, $" {SQLConstants.SELECT} '-' {SQLConstants.AS} {aliasColumn}");
                }
                else if (dataConfigItem.Properties.FilterType == FilterType.notin && (dataConfigItem.Properties.Values == null || dataConfigItem.Properties.Values.Count == 0))
                {
                    // A not-in filter with no values excludes nothing, which reads as every value
                    // being selected.
                    subquery = new QueryBuilder(DatabaseQueryHandler, $" {SQLConstants.SELECT} 'ALL' {SQLConstants.AS} {aliasColumn}");
                }
                else if (dataConfigItem.Properties.Values.Count > getFieldSelectionProperties.MaxValues)
                {
                    string outerCountColumn = DatabaseQueryHandler.QuoteIdentifier(FormulaHelper.GetFieldSelectionCountAlias(getFieldSelectionProperties.AliasExpression));

                    var innerQueryCount = await GetCountDistinctQueryAsync(outerCountColumn, entityField.Id, formulaItem.RlsDataFilterGroups);

                    // Tells BuildFilterCountQuery that the filter's values are excluded rather
                    // than included ones.
                    bool isNotFilterTrigger = dataConfigItem.Properties.FilterType == FilterType.notin;

                    string query = BuildFilterCountQuery(outerCountColumn,
                                              dataConfigItem.Properties.Values.Count,
                                              aliasColumn,
                                              innerQueryCount,
                                              isNotFilterTrigger);

                    // The outer SELECT exposes only the alias column from the derived count query,
                    // so the CTE has the same shape as the other branches.
                    subquery = new QueryBuilder(DatabaseQueryHandler, $" {SQLConstants.SELECT} {aliasColumn} {SQLConstants.FROM} ({query}) {SQLConstants.AS} {DatabaseQueryHandler.QuoteIdentifier("getFieldAlias2")} ");
                }
                else
                {
                    // Values are joined with the formula's separator, then single quotes are
                    // doubled so the text fits inside a SQL string literal; values A and O'B with
                    // ", " give A, O''B.
                    string externalQuery = String.Join(getFieldSelectionProperties.Separator, dataConfigItem.Properties.Values).Replace("'", "''");

                    if (dataConfigItem.Properties.FilterType == FilterType.notin)
                    {
                        // For not-in filters the listed values are excluded ones, so 'NOT ' is
                        // concatenated in front with the SQL || operator.
                        subquery = new QueryBuilder(DatabaseQueryHandler,
                            $"{SQLConstants.SELECT} 'NOT ' ||" +
                            $" '{externalQuery}' {SQLConstants.AS} {aliasColumn}");
                    }
                    else
                    {
                        subquery = new QueryBuilder(DatabaseQueryHandler,
                            $"{SQLConstants.SELECT} '{externalQuery}' {SQLConstants.AS} {aliasColumn}");
                    }
                }

                var cteAlias = FormulaHelper.CteAliasForGetFieldSelection(getFieldSelectionProperties.AliasExpression);

                // UidSelectArguments maps the formula's UId to the column that holds its result in
                // this CTE.
                var cteHolder = new CTEBuilder(DatabaseQueryHandler)
                {
                    UidSelectArguments = new Dictionary<ulong, string> { { getFieldSelectionProperties.UId, aliasColumn } },
                    FormulaItemList = new List<FormulaItem> { formulaItem },
                    CteAlias = cteAlias
                };

                // The subquery is registered under the same alias stored in CteAlias.
                cteHolder.AddCte(cteAlias, subquery);

                cteList.Add(cteHolder);
            }

            // Logs the count and the aliases of the CTEs built.
            logScope.Log($"Total subqueries {cteList.Count}: [{string.Join(",", cteList.Select(sqm => sqm.CteAlias))}]");

            return cteList;
        }
        #endregion

        #region buildGetSelectedCountProcess
        /// <summary>
        /// Mirrors the field-selection builder, but each CTE yields a single numeric count column.
        /// </summary>
        public async Task<List<CTEBuilder>?> BuildGetSelectedCountIfNecessaryAsync(List<FormulaItem> formulaItemList)
        {
            using var logScope = TraceEventsLogger.DeriveTraceEventsLogScope("Construction GetCountSelected query");

            var cteList = new List<CTEBuilder>();

            foreach (var formulaItem in formulaItemList)
            {
                var properties = (IGetSelectedCountExpressionProperties)formulaItem.FormulaItemValue.First();

                var entityField = GetField(properties.Field, properties.DataSet);

                DataConfigItem dataConfigItem = DataConfigAdditional?.OriginalDataFilterGroups?.SelectMany(s => s.DataFilters)
                    .FirstOrDefault(w => w.Properties.Id == entityField.Id && w.Properties.FilterCategory == FilterCategory.Application)!;

                var outerCountColumn = DatabaseQueryHandler.QuoteIdentifier(FormulaHelper.AliasNameForGetSelectedCount());

                QueryBuilder subquery;

                if (dataConfigItem == null)
                {
                    // No filter on the field means nothing was selected, so the count is 0.
                    subquery = new QueryBuilder(DatabaseQueryHandler, $" {SQLConstants.SELECT} 0 {SQLConstants.AS} {outerCountColumn}");
                }
                else if (dataConfigItem.Properties.FilterType == FilterType.notin && (dataConfigItem.Properties.Values == null || dataConfigItem.Properties.Values.Count == 0))
                {
                    // A not-in filter with no values selects everything, so the count is the
                    // field's distinct value count.
                    var innerQuery = await GetCountDistinctQueryAsync("count", entityField.Id, formulaItem.RlsDataFilterGroups);

                    subquery = new QueryBuilder(DatabaseQueryHandler, $"{SQLConstants.SELECT} {DatabaseQueryHandler.QuoteIdentifier("count")} {SQLConstants.AS} {outerCountColumn} {SQLConstants.FROM} ({innerQuery.ToString()}) as \"outerQueryTitle\" ");
                }
                else if (dataConfigItem.Properties.FilterType == FilterType.notin)
                {
                    var innerQuery = await GetCountDistinctQueryAsync("count", entityField.Id, formulaItem.RlsDataFilterGroups);

                    // A not-in filter selects every distinct value except the listed ones; 50
                    // distinct values with 3 excluded gives 47.
                    subquery = new QueryBuilder(DatabaseQueryHandler, $"{SQLConstants.SELECT} {DatabaseQueryHandler.QuoteIdentifier("count")} - {dataConfigItem.Properties.Values.Count} {SQLConstants.AS} {outerCountColumn} {SQLConstants.FROM} ({innerQuery.ToString()}) as \"outerQueryTitle\" ");
                }
                else
                {
                    // For any other filter type the count is just the number of listed values,
                    // written as a literal.
                    subquery = new QueryBuilder(DatabaseQueryHandler, $" {SQLConstants.SELECT} {dataConfigItem.Properties.Values.Count} {SQLConstants.AS} {outerCountColumn}");
                }

                var cteAlias = FormulaHelper.CteAliasForGetSelectedCount(properties.AliasExpression);

                var cteHolder = new CTEBuilder(DatabaseQueryHandler)
                {
                    UidSelectArguments = new Dictionary<ulong, string> { { properties.UId, outerCountColumn } },
                    FormulaItemList = new List<FormulaItem> { formulaItem },
                    CteAlias = cteAlias
                };

                cteHolder.AddCte(cteAlias, subquery);

                cteList.Add(cteHolder);
            }

            // The list is never null here, so this branch runs only when the input list was empty.
            if (cteList?.Count == 0)
                logScope.Log("No resulting queries");
            else
                logScope.Log("Result queries: " + string.Join(Environment.NewLine + "---" + Environment.NewLine,
                    cteList!.Select((sqm, i) => $"Subquery {i} '{sqm.CteAlias}'{Environment.NewLine}{sqm.StringRepresentation}")));

            return cteList;
        }
        #endregion
    }
}
