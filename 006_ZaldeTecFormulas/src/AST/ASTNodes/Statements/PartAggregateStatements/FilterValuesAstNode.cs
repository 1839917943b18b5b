/*
 * Statement node that filters an aggregate by a list of values, with a flag for include or
 * exclude. When the values are assigned, string items that contain an operator followed by text
 * are reparsed into typed comparison nodes, and the value list is rebuilt from them. Visitors see
 * this node, then the values.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Hashing;
using System.Linq;
using System.Text.RegularExpressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;

public sealed class FilterValuesAstNode : PartAggregateStatementASTNode
{
    private ValuesASTNode? _values;

    public FilterValuesAstNode(bool isInclude, ValuesASTNode values, int startPositionSymbol)
        : base(StatementASTNodeEnum.FilterValues, startPositionSymbol)
    {
        IsInclude = isInclude;
        Values = values;
        // The setter has already run at this point, so the child added is the list the setter may
        // have rebuilt, not the one passed in.
        AddChild(Values);
    }

    public bool IsInclude { get; }

    public ValuesASTNode? Values
    {
        get => _values;
        private set
        {
            _values = value;
            // A null or empty list is stored as given and skips both the reparse and the SetParent
            // call below.
            if (_values?.Items == null || !_values.Items.Any())
                return;
            var needStringUpgrade = _values.Items.Where(x => x is StringASTNode).Cast<StringASTNode>().ToList();
            // If any one string holds an operator, every string item is reparsed. An item that
            // yields no comparison, such as "=abc", becomes an unknown compare with "=" and its
            // whole text. Only string items go into the rebuilt list.
            if (IsHaveExpression(needStringUpgrade.Select(x => x.Value).ToList()))
            {
                var result = needStringUpgrade.Select((x, index) =>
                    GetExpression(x.Value,
                        needStringUpgrade.Take(index).Sum(y => y.Value.Length)) ??
                    new CompareUnknownValueAstNode(("=", x.Value), StartPositionSymbol)).ToList();
                _values = new ValuesASTNode(result, result.Sum(s => s.StartPositionSymbol));
            }

            _values.SetParent(this);
        }
    }

    private static bool IsHaveExpression(List<string> values)
    {
        // The guard is needed because Aggregate throws on an empty sequence.
        if (!values.Any())
            return false;

        // A string counts when an operator run is followed by another character: ">5" and "a=b"
        // count, while "abc" and "5>" do not.
        return values.Select(x => Regex.Count(x, "([<>=]+)([^<>=]+)") > 0).Aggregate((a, b) => a || b);
    }
    
    
    /// <summary>
    /// A dot is the decimal separator whatever the current culture, so "2.5" reads as 2.5.
    /// </summary>
    private static readonly IFormatProvider _doubleFormat = new NumberFormatInfo 
    {
        NumberDecimalSeparator = ".", 
        NumberGroupSeparator = " "
    };

    private IASTNode? GetExpression(string expression, int spicy)
    {
        var compareValues = new List<ICompareValueAstNode>();

        // Takes "<", ">", "<=" or ">=" plus an operand that is a $(...) reference, a run of digits
        // and dots, or a signed integer; ">=10<20" yields (">=","10") and ("<","20").
        var matchCollectionRegularCompare = Regex.Matches(expression, "([><]=?)\\s*(-?\\$\\(\\=?[^\\)]+\\)|[\\d.]+|-?\\d+)");
        if (matchCollectionRegularCompare.Count > 0)
        {
            foreach (Match match in matchCollectionRegularCompare)
            {
                var left = match.Groups[1].Value;
                var right = match.Groups[2].Value.Trim();
                // IndexOf finds the first occurrence, so in ">5<5" both operands get position 1.
                var startSpicyIndexSymbol = expression.IndexOf(right, StringComparison.Ordinal);
                // The operand is tried as a variable, then as an int, a double and a date, and
                // otherwise becomes an unknown compare; "10" gives an int node and "1.5" a double
                // node.
                if (right[0] == '$')
                {
                    compareValues.Add(new CompareVariableValueAstNode((left,
                        new VariableExpressionASTNode(right, ExpressionASTNodeEnum.VariableConstant,
                            VariableHelper.GetNameVariable(right), startSpicyIndexSymbol)), startSpicyIndexSymbol));
                }
                else if (int.TryParse(right, out var intRight))
                    compareValues.Add(new CompareIntValueAstNode((left, intRight), startSpicyIndexSymbol));
                else if (double.TryParse(right, _doubleFormat, out var doubleRight))
                    compareValues.Add(new CompareDoubleValueAstNode((left, doubleRight), startSpicyIndexSymbol));
                else if (right.ToDateTime() != null)
                {
                    var converterValue = right.ToDateTime();
                    compareValues.Add(new CompareDateTimeValueAstNode((left, (DateTime)converterValue), startSpicyIndexSymbol));
                }
                else
                    compareValues.Add(new CompareUnknownValueAstNode((left, right), startSpicyIndexSymbol));
            }
        }

        var matchCollectionOnlyResultCompare =
                Regex.Matches(expression, "\\$\\(\\=[^\\)]+\\)");
            
        // Only when no operator match was found does each $(=...) reference become a variable
        // compare with "=".
        if (matchCollectionRegularCompare.Count == 0 && matchCollectionOnlyResultCompare.Count > 0)
        {
            foreach (Match match in matchCollectionOnlyResultCompare)
            {
                var en = expression.IndexOf(match.Value, StringComparison.Ordinal);
                compareValues.Add(new CompareVariableValueAstNode(("=", new VariableExpressionASTNode(match.Value,
                    ExpressionASTNodeEnum.VariableConstant,
                    VariableHelper.GetNameVariable(match.Value), en)), en));
            }
        }
        
        // No match gives null, one match gives that node, and more are wrapped in a complex
        // compare, as with ">=10<20".
        return compareValues.Count <= 0 ? null : compareValues.Count == 1 ? compareValues.First() :
            new ComplexCompareASTNode(compareValues.AsReadOnly(), compareValues.Sum(s => s.StartPositionSymbol));
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Values!.Access(visitor);
    }

    protected override ulong HashFields() =>
        MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(IsInclude)));
        #region IHashASTNode

        /// <summary>
        /// Scores 1 only when the include flags agree and the value lists compare to 1.
        /// </summary>
        public override int CompareTo(IASTNode? other) =>
            other is FilterValuesAstNode filterValues && (IsInclude == filterValues.IsInclude &&
                                                   Values!.CompareTo(filterValues.Values) == 1)
                ? 1
                : 0;

        #endregion
        
        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
}
