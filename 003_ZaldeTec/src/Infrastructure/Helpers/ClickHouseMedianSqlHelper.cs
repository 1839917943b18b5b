/*
 * Builds and rewrites ClickHouse median SQL fragments. GetValueExpression emits a
 * quantileExactInclusive(0.5) call over a Float64-cast argument. ToState turns that call into its
 * State form for partial aggregation, and ToMerge swaps in the Merge combinator to combine those
 * states. All matching ignores case.
 */
using System.Text.RegularExpressions;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class ClickHouseMedianSqlHelper
    {
        private const string MEDIAN_STATE_FUNCTION = "quantileExactInclusiveState(0.5)";
        private const string MEDIAN_MERGE_FUNCTION = "quantileExactInclusiveMerge";
        private static readonly Regex MedianValueFunctionRegex = new Regex(
            Regex.Escape("quantileExactInclusive(0.5)"),
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The greedy argument group runs to the last closing parenthesis, so
        /// quantileExactInclusive(0.5)(toFloat64(x)) captures toFloat64(x).
        /// </summary>
        private static readonly Regex MedianValueExpressionRegex = new Regex(
            Regex.Escape("quantileExactInclusive(0.5)") + @"\s*\(\s*(?<argument>.+)\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex Float64ExpressionRegex = new Regex(
            @"^\s*toFloat64\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsMedian(string? aggregateFunction)
        {
            return string.Equals(aggregateFunction, "MEDIAN", StringComparison.OrdinalIgnoreCase);
        }

        public static string GetValueExpression(string argument, bool isDistinct = false)
        {
            // For argument price with isDistinct true, the result is
            // quantileExactInclusive(0.5)(DISTINCT(toFloat64(price))).
            var doubleArgument = $"toFloat64({argument})";
            var orderedArgument = isDistinct ? $"DISTINCT({doubleArgument})" : doubleArgument;
            return $"quantileExactInclusive(0.5)({orderedArgument})";
        }

        public static string ToState(string expression)
        {
            var match = MedianValueExpressionRegex.Match(expression);
            if (!match.Success)
                return expression;

            var argument = match.Groups["argument"].Value.Trim();
            // An argument that already starts with toFloat64( is kept as is, so it is not wrapped
            // twice.
            var doubleArgument = Float64ExpressionRegex.IsMatch(argument)
                ? argument
                : $"toFloat64({argument})";
            return expression.Replace(match.Value, $"{MEDIAN_STATE_FUNCTION}({doubleArgument})");
        }

        public static string ToMerge(string expression)
        {
            // The pattern includes (0.5), so quantileExactInclusive(0.5)(x) becomes
            // quantileExactInclusiveMerge(x).
            return MedianValueFunctionRegex.Replace(expression, MEDIAN_MERGE_FUNCTION);
        }
    }
}
