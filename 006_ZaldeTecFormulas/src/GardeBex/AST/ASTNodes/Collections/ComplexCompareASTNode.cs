/*
 * Groups compare-value nodes under the CompareValues collection kind. A visitor sees this node
 * first and then each value in Items order. The node also supplies a child ordering that depends
 * only on what the values are, not on the order in which they were written.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;

public sealed class ComplexCompareASTNode : CollectionASTNode<ICompareValueAstNode>
{
    public ComplexCompareASTNode(IReadOnlyCollection<ICompareValueAstNode> items, int startPositionSymbol)
        : base(CollectionASTNodeEnum.CompareValues, startPositionSymbol, items)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (ICompareValueAstNode compareValue in Items)
        {
            compareValue.Access(visitor);
        }
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// Children are sorted by compare-value kind as an integer, then by operator, then by value.
    /// The operator and value comparisons use the default ordering of whatever those calls return,
    /// so two lists with the same values in different orders come out alike.
    /// </summary>
    protected override IReadOnlyCollection<IASTNode> GetOrderedChildren() => Children
        .Cast<ICompareValueAstNode>()
        .OrderBy(node => (int)node.CompareValueType)
        .ThenBy(node => node.GetOperator())
        .ThenBy(node => node.GetValue())
        .ToList();
}
