/*
 * Collection node for argument lists of any IASTNode; it tags itself Arguments and takes its
 * hashing, comparison and child order from the base class.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Collections;

public sealed class ArgumentsASTNode : CollectionASTNode<IASTNode>
{
    public ArgumentsASTNode(IReadOnlyCollection<IASTNode> items, int startPositionSymbol) : base(
        CollectionASTNodeEnum.Arguments, startPositionSymbol, items)
    { }

    /// <summary>
    /// Pre-order walk: the visitor sees this node first, then each item in Items order.
    /// </summary>
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (var node in Items)
            node.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);
}
