/*
 * Holds a sequence of operation nodes as an Operations collection. A visitor sees this node first
 * and then each operation in Items order, and each operation passes the visitor on to its own
 * children.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;

public sealed class OperationsASTNode : CollectionASTNode<OperationASTNode>
{
    public OperationsASTNode(IReadOnlyCollection<OperationASTNode> items, int startPositionSymbol)
        : base(CollectionASTNodeEnum.Operations, startPositionSymbol, items)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (OperationASTNode operation in Items)
        {
            operation.Access(visitor);
        }
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
}
