/*
 * Small helpers for formula query building: fixed alias names and their per-aggregate suffixed
 * variants, tests on parsed formula expressions, lookup of the expression just before an index,
 * and mapping of an aggregate function name to its enum value.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class FormulaHelper
    {
        public static string AliasNameForGetSelectedCount()
            => "GetSelectedCount";

        /// <summary>
        /// Appends a fixed suffix, so "Sales" becomes "Sales_GET_SELECTED_COUNT".
        /// </summary>
        public static string CteAliasForGetSelectedCount(string aliasForAggregate)
            => $"{aliasForAggregate}_GET_SELECTED_COUNT";

        /// <summary>
        /// Extension on string: "x" becomes "x__ExtraHints_".
        /// </summary>
        public static string ExtraHintsName(this string s)
            => s + "__ExtraHints_";

        /// <summary>
        /// Есть ли <see cref="ISetAnalysisExpression"/> в списке выражений (из формулы).
        /// </summary>
        public static bool ContainsSetAnalysis(this IEnumerable<IBaseExpressionProperties> list)
            => list.Any(a => a is ISetAnalysisExpression);

        /// <summary>
        /// Является ли выражение запросом на сервер (есть группировка <see cref="IAggregateValueExpression"/>)
        /// </summary>
        public static bool IsSqlAggregate(this IBaseExpressionProperties property)
            => property is IAggregateValueExpression;

        /// <summary>
        /// Returns the element just before the given index, so index 3 yields list[2]; index 0
        /// reads list[-1] and throws ArgumentOutOfRangeException.
        /// </summary>
        public static IBaseExpressionProperties GetOuterAggregateForAggrGardeBex(this List<IBaseExpressionProperties> list, int indexStartAggrGardeBex)
            => list[indexStartAggrGardeBex - 1];

        public static string GetFieldSelectionCountAlias(string getFieldSelectionAlias)
            => $"{getFieldSelectionAlias}_CountAlias";

        public static string AliasNameForGetFieldSelection()
            => "GetFieldSelection";

        /// <summary>
        /// "Region" becomes "Region_GET_FIELD_SELECTION".
        /// </summary>
        public static string CteAliasForGetFieldSelection(string getFieldSelectionAlias)
            => $"{getFieldSelectionAlias}_GET_FIELD_SELECTION";

        /// <summary>
        /// Matching ignores case because the input is upper-cased first, so "avg" maps to Avg; a
        /// null input throws on ToUpperInvariant, and any other name has no switch arm, so the
        /// switch expression throws SwitchExpressionException.
        /// </summary>
        public static AggregateFunctionType GetFunctionTypeAggregate(string aggregation)
        {
            var inputInLowerCase = aggregation.ToUpperInvariant();

            return inputInLowerCase switch
            {
                "SUM" => AggregateFunctionType.Sum,
                "MIN" => AggregateFunctionType.Min,
                "MAX" => AggregateFunctionType.Max,
                "AVG" => AggregateFunctionType.Avg,
                "COUNT" => AggregateFunctionType.Count,
                "MEDIAN" => AggregateFunctionType.Median
            };
        }
    }
}
