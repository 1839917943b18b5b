/*
 * Holds the value list of a filter or include block. When the list is assigned, string items that
 * look like comparisons are rewritten into typed comparison nodes. The private Values setter does
 * this: it collects the StringASTNode items, tests them against CompareExpressionRegex, and
 * replaces the list with nodes from GetExpression. Where GetExpression returns nothing, it falls
 * back to an "=" unknown comparison. GetExpression reads operator-and-operand pairs first and only
 * then bare variables. Access visits this node, then the values, and equality needs the same
 * include flag and equal values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Hashing;
using System.Text.RegularExpressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

/// <summary>
/// Описывает value узел на выборку в блоке filter или include 
/// </summary>
public sealed class FilterValuesAstNode : PartAggregateStatementASTNode
{
    /// <summary>
    /// Matches a variable reference such as $(X) or $(=X), optionally negated, up to the first
    /// closing parenthesis.
    /// </summary>
    private const string VARIABLE_PATTERN = @"-?\$\(\=?[^\)]+\)";
    /// <summary>
    /// Matches an optionally negative integer or decimal with dot or comma separators, for example
    /// "-12,5" or "1.000.5".
    /// </summary>
    private const string NUMERIC_PATTERN = @"-?\d+(?:[\.,]\d+)*";

    /// <summary>
    /// A fixed format keeps parsing independent of the thread culture. Commas are replaced with
    /// dots before this format is used.
    /// </summary>
    private static readonly IFormatProvider _doubleFormat = new NumberFormatInfo
    {
        NumberDecimalSeparator = ".",
        NumberGroupSeparator = " ",
    };

    /// <summary>
    /// Checks the whole string: one or more operands, each with an optional leading operator,
    /// separated only by whitespace. "&gt;500 &lt;$(A)" and "500" match, "abc" does not.
    /// </summary>
    private static readonly Regex CompareExpressionRegex = new($"^\\s*(?:(>|<|<=|>=)?\\s*(?:{VARIABLE_PATTERN}|{NUMERIC_PATTERN})\\s*)+$");

    private ValuesASTNode _values;

    public FilterValuesAstNode(bool isInclude, ValuesASTNode values, int startPositionSymbol)
        : base(StatementASTNodeEnum.FilterValues, startPositionSymbol)
    {
        IsInclude = isInclude;
        // IsInclude is assigned first, and AddChild then receives the list the setter stored,
        // which may be the rebuilt one.
        Values = values;
        AddChild(Values);
    }

    public bool IsInclude { get; }

    public ValuesASTNode Values
    {
        get => _values;
        private set
        {
            _values = value;

            // A null or empty list is stored as it is, and SetParent is not called for it.
            if (_values is null || _values.Items is not { Count: > 0 })
                return;

            // Only string items are examined. When the rewrite happens, the new list is built from
            // these strings alone, so items of other types are not carried into it.
            var needStringUpgrade = _values.Items
                .Where(x => x is StringASTNode)
                .Cast<StringASTNode>()
                .ToList();

            // One matching string is enough to rewrite every string. Strings that GetExpression
            // cannot turn into nodes become CompareUnknownValueAstNode with "=" and this node's
            // start position.
            if (IsHaveExpression(needStringUpgrade.Select(x => x.Value).ToList()))
            {
                var upgradedValues = needStringUpgrade
                    .Select((x, index) => GetExpression(x.Value, needStringUpgrade.Take(index).Sum(y => y.Value.Length)) ?? new CompareUnknownValueAstNode(("=", x.Value), StartPositionSymbol))
                    .ToList();

                // The new list's position is the sum of its items' start positions.
                _values = new ValuesASTNode(
                    upgradedValues,
                    upgradedValues.Select(s => s.StartPositionSymbol).Sum());
            }

            // SetParent runs after any replacement, so whichever list is stored, original or
            // rebuilt, points back to this node.
            _values.SetParent(this);
        }
    }


    private static bool IsHaveExpression(List<string> values)
        => values.Any() && values.Any(value => CompareExpressionRegex.IsMatch(value));


    private IASTNode? GetExpression(string expression, int spicy)
    {
        if (!CompareExpressionRegex.IsMatch(expression))
            return default;

        var result = new List<ICompareValueAstNode>();

        var operatorAndNumber // логика поиска и добавления expression в формате ">" + "500" или "<" + "$(RM$.EmpName)"
            = Regex.Matches(expression, @"([><]=?)\s*(-?\$\(\=?[^\)]+\)|-?[\d\.,]+)");

        if (operatorAndNumber.Count > 0)
        {
            foreach (Match match in operatorAndNumber)
            {
                var operatorValue = match.Groups[1].Value;
                var numberValue = match.Groups[2].Value.Trim();
                // The position is the first occurrence of the operand text, so in ">5 <5" both
                // operands get index 1.
                var index = expression.IndexOf(numberValue, StringComparison.Ordinal);

                // Variable operands, plain or negated, become variable comparisons. Other operands
                // are tried as int, then double, then date, and fall back to an unknown
                // comparison. A leading "-" always has at least one more character after it,
                // because the pattern requires it.
                if (numberValue[0] is '$' || numberValue[0] is '-' && numberValue[1] is '$')
                {
                    result.Add(new CompareVariableValueAstNode(
                        (operatorValue,
                            new VariableConstantExpressionASTNode(numberValue,
                                numberValue.GetNameVariable(),
                                index)),
                        index));
                }
                else if (int.TryParse(numberValue, out var intValue))
                {
                    result.Add(new CompareIntValueAstNode((operatorValue, intValue), index));
                }
                else if (double.TryParse(numberValue.Replace(',', '.'), NumberStyles.Float, _doubleFormat, out var doubleValue))
                {
                    result.Add(new CompareDoubleValueAstNode((operatorValue, doubleValue), index));
                }
                else if (numberValue.ToDateTime() is { } dateTime)
                {
                    result.Add(new CompareDateTimeValueAstNode((operatorValue, dateTime), index));
                }
                else
                {
                    result.Add(new CompareUnknownValueAstNode((operatorValue, numberValue), index));
                }
            }
        }
        var variable = Regex.Matches(expression, VARIABLE_PATTERN);

        // Bare variables are read only when no operator pairs were found, and each becomes an "="
        // comparison. A plain "500" matches neither pattern, gives an empty result, and so falls
        // back to the unknown comparison in the setter.
        if (operatorAndNumber.Count == 0 && variable.Count > 0)
        {
            foreach (Match match in variable)
            {
                var index = expression.IndexOf(match.Value, StringComparison.Ordinal);

                result.Add(new CompareVariableValueAstNode(
                    ("=", new VariableConstantExpressionASTNode(match.Value,
                            match.Value.GetNameVariable(),
                            index)),
                        index));
            }
        }

        // One node is returned on its own. Several are wrapped in a ComplexCompareASTNode
        // positioned at the sum of their indices. None gives null.
        return result.Count > 0
            ? result.Count == 1
                ? result.First()
                : new ComplexCompareASTNode(result.AsReadOnly(), result.Select(s => s.StartPositionSymbol).Sum())
            : default;
    }


    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Values.Access(visitor);
    }


    /// <summary>
    /// Only the include flag is mixed into the statement hash; the values do not take part in it
    /// here.
    /// </summary>
    protected override ulong HashFields()
        => ASTNode.MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(IsInclude)));


    /// <summary>
    /// Equals requires the same include flag and a value list that compares Equals. Any other node
    /// type gives NotEquals.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is FilterValuesAstNode otherValue
            ? IsInclude == otherValue.IsInclude && Values.CompareTo(otherValue.Values) == CoincidenceResult.Equals
                ? CoincidenceResult.Equals
                : CoincidenceResult.NotEquals
            : CoincidenceResult.NotEquals;


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);
}
