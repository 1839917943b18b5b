/*
 * Static helpers for turning formulas into SQL: fixed alias names and suffixed CTE aliases for the
 * selected-count and field-selection parts, a swap of any median call for the ClickHouse function
 * medianExact, checks on expression types, and a mapping from aggregate names to
 * AggregateFunctionType.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.Enums.GardeBex;

namespace ZaldeTec.Infrastructure.Helpers;

public static class FormulaHelper
{
    public static string AliasNameForGetSelectedCount() => "GetSelectedCount";

    public static string CteAliasForGetSelectedCount(string aliasForAggregate)
    {
        return aliasForAggregate + "_GET_SELECTED_COUNT";
    }

    /// <summary>
    /// The whole string is replaced, not just the function name: "Median(price)" returns
    /// "medianExact", while a string without MEDIAN in any letter case comes back unchanged.
    /// </summary>
    public static string ReplaceMedianToClickhouseFunction(this string s)
    {
        return s.ToUpper().Contains("MEDIAN") ? "medianExact" : s;
    }

    public static string ExtraHintsName(this string s)
    {
        return s + "__ExtraHints_";
    }

    public static bool ContainsSetAnalysis(this IEnumerable<IBaseExpressionProperties> list)
    {
        return list.Any(a => a is ISetAnalysisExpression);
    }

    public static bool IsSqlAggregate(this IBaseExpressionProperties property)
    {
        return property is IAggregateValueExpression;
    }

    /// <summary>
    /// Returns the item just before the given index, so an index of 3 yields list[2]; an index of
    /// 0, or one above Count, throws ArgumentOutOfRangeException.
    /// </summary>
    public static IBaseExpressionProperties GetOuterAggregateForAggrGardeBex(
        this List<IBaseExpressionProperties> list, int indexStartAggrGardeBex)
    {
        return list[indexStartAggrGardeBex - 1];
    }

    public static string GetFieldSelectionCountAlias(string getFieldSelectionAlias)
    {
        return getFieldSelectionAlias + "_CountAlias";
    }
    public static string AliasNameForGetFieldSelection() => "GetFieldSelection";


    public static string CteAliasForGetFieldSelection(string getFieldSelectionAlias)
    {
        return getFieldSelectionAlias + "_GET_FIELD_SELECTION";
    }

    /// <summary>
    /// Matching ignores case, so "sum" maps to Sum; the switch has no default arm, so any other
    /// name throws SwitchExpressionException.
    /// </summary>
    public static AggregateFunctionType GetFunctionTypeAggregate(string aggregation)
    {
        return aggregation.ToUpperInvariant() switch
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
