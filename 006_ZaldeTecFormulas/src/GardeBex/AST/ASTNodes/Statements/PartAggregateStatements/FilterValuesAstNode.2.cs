/*
 * Filter values statement made of an include flag and a list of values. When the list is assigned,
 * string items written as comparisons are rebuilt into typed compare nodes. The Values setter
 * first asks IsHaveExpression whether any string looks like an operator followed by text. If so,
 * it passes each string through GetExpression, which parses operator and operand pairs into
 * compare nodes. The rebuilt list then replaces the original and is parented to this node.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Abstractions.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

public sealed class FilterValuesAstNode : PartAggregateStatementASTNode
{
    private ValuesASTNode _values;
    public bool IsInclude { get; }

    public FilterValuesAstNode(bool isInclude, ValuesASTNode values, int startPositionSymbol) : base(
        statementType: StatementASTNodeEnum.FilterValues,
        startPositionSymbol: startPositionSymbol
    )
    {
        IsInclude = isInclude;
        Values = values;
        AddChild(Values);
    }

    public ValuesASTNode Values
    {
        get => _values;
        private set
        {
            _values = value;
            
            // A null list, a list without Items or an empty list is kept as assigned and is not
            // reparented.
            if (_values is not { Items: { } } || !_values.Items.Any()) return;
            
            var needStringUpgrade = _values.Items.Where(x => x is StringASTNode).Cast<StringASTNode>().ToList();

            // One matching string is enough to rebuild every string item, and the rebuilt list
            // holds only the nodes made from string items.
            if (IsHaveExpression(needStringUpgrade.Select(x => x.Value).ToList()))
            {
                // The spicy argument is the summed length of the earlier strings; for example,
                // with items "ab" and ">5" the second gets 2. When GetExpression finds nothing,
                // the text is kept as an unknown compare value with the = operator at this node's
                // position.
                var resultItems = needStringUpgrade.Select(
                    (x, index) => GetExpression(x.Value, spicy: needStringUpgrade.Take(index).Sum(y => y.Value.Length))
                                  ?? new CompareUnknownValueAstNode(value: ("=", x.Value),
                                      startPositionSymbol: StartPositionSymbol)).ToList();

                _values = new ValuesASTNode(items: resultItems,
                    startPositionSymbol: resultItems.Sum(s => s.StartPositionSymbol));
            }

            _values.SetParent(this);
        }
    }

    private static bool IsHaveExpression(List<string> values)
    {
        // The empty check is needed because Aggregate without a seed throws on an empty sequence.
        // Otherwise the result is true when any string holds one or more of <, > or = followed by
        // other characters, such as =x or >5.
        return !values.Any()
            ? false
            : values.Select(x => Regex.Count(x, "([<>=]+)([^<>=]+)") > 0).Aggregate((a, b) => a || b);
    }

    private IASTNode? GetExpression(string expression, int spicy)
    {
        var result = new List<ICompareValueAstNode>();
        // Each match pairs an operator (<, >, <= or >=) with an operand: a $( ) reference with an
        // optional leading minus, a run of digits and dots, or a possibly negative integer. For
        // example, >=10<20 gives the pairs >= 10 and < 20.
        var mathOperationResult = Regex.Matches(expression, "([><]=?)\\s*(-?\\$\\(\\=?[^\\)]+\\)|[\\d.]+|-?\\d+)");

        if (mathOperationResult.Count > 0)
        {
            foreach (Match match in mathOperationResult)
            {
                var operation = match.Groups[1].Value;
                var value = match.Groups[2].Value.Trim();
                var position = expression.IndexOf(value, StringComparison.Ordinal);

                // Operands are tried in order: a leading $ makes a variable, then a date, then an
                // int, and anything left becomes an unknown value with its operator.
                if (value[0] == '$')
                {
                    result.Add(new CompareVariableValueAstNode(
                        value: (operation, new VariableConstantExpressionASTNode(value,
                            VariableHelper.GetNameVariable(value), position)),
                        position));
                    continue;
                }

                var dateTime = value.ToDateTime();
                if (dateTime is not null)
                {
                    dateTime = value.ToDateTime();
                    var dateTimeCorrect = dateTime.Value;
                    result.Add(new CompareDateTimeValueAstNode(value: (operation, dateTimeCorrect),
                        startPositionSymbol: position));
                    continue;
                }

                if (int.TryParse(value, out var resultValueInt))
                {
                    result.Add(new CompareIntValueAstNode(value: (operation, resultValueInt),
                        startPositionSymbol: position));
                    continue;
                }

                result.Add(new CompareUnknownValueAstNode(value: (operation, value), startPositionSymbol: position));
            }
        }

        var resultVariableValue = Regex.Matches(expression, "\\$\\(\\=[^\\)]+\\)");

        // Bare $(=...) references are used only when no operator pair was found, and each becomes
        // a variable compared with =.
        if (mathOperationResult.Count == 0 && resultVariableValue.Count > 0)
        {
            foreach (Match match in resultVariableValue)
            {
                var position = expression.IndexOf(match.Value, StringComparison.Ordinal);
                result.Add(new CompareVariableValueAstNode(
                    value: ("=", new VariableConstantExpressionASTNode(match.Value,
                        VariableHelper.GetNameVariable(match.Value), position)), position));
            }
        }

        if (result.Count <= 0)
            return null;

        IASTNode resultNode;

        // Several results are wrapped in one complex compare node whose position is the sum of the
        // items' positions; a single result is returned as it is.
        if (result.Count != 1)
        {
            resultNode = new ComplexCompareASTNode(items: result.AsReadOnly(),
                startPositionSymbol: result.Sum(s => s.StartPositionSymbol));
            return resultNode;
        }

        resultNode = result.First();
        return resultNode;
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        Values.Access(visitor);
    }

    protected override ulong HashFields()
    {
        return MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(IsInclude)));
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not FilterValuesAstNode valuesAstNode)
            return 0;

        // Equal only when the include flags match and the two value lists compare as 1.
        return IsInclude == valuesAstNode.IsInclude &&
               Values.CompareTo(valuesAstNode.Values) == 1
            ? 1
            : 0;
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }
}
