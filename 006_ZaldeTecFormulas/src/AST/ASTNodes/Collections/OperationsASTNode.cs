/*
 * Collection of OperationASTNode items tagged Operations; hashing, comparison and child order come
 * from the base class.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Collections;

public sealed class
    OperationsASTNode : CollectionASTNode<OperationASTNode>
{
    public OperationsASTNode(IReadOnlyCollection<OperationASTNode> items, int startPositionSymbol) : base(
        CollectionASTNodeEnum.Operations, startPositionSymbol, items)
    { }

    /// <summary>
    /// Visits this node first, then each operation in the order it was passed in.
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
