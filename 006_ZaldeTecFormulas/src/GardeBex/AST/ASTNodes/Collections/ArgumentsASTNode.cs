/*
 * Wraps the arguments of a call as a collection node of the Arguments kind, and each argument can
 * be any node type. A visitor sees this node first and then every argument in Items order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;

public sealed class ArgumentsASTNode : CollectionASTNode<IASTNode>
{
    public ArgumentsASTNode(IReadOnlyCollection<IASTNode> items, int startPositionSymbol)
        : base(CollectionASTNodeEnum.Arguments, startPositionSymbol, items)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (IASTNode argument in Items)
        {
            argument.Access(visitor);
        }
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
}
