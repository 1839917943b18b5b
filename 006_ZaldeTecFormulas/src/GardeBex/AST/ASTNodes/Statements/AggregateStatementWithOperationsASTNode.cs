using System;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

/// <summary>
/// Aggregate statement whose single child is an operations node.
/// </summary>
public sealed class AggregateStatementWithOperationsASTNode : AggregateStatementASTNode
{
    public AggregateStatementWithOperationsASTNode(OperationsASTNode items, int startPositionSymbol) : base(
        StatementASTNodeEnum.AggregateWithOperations, startPositionSymbol)
    {
        Operations = items;
        AddChild(items);
    }

    public OperationsASTNode Operations { get; }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Operations.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// Equality only: 1 when the operations nodes match, else 0.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is not AggregateStatementWithOperationsASTNode asOther)
        {
            return 0;
        }

        // The comparison is delegated with the operands swapped, so it assumes the operations
        // comparison is symmetric.
        return asOther.Operations.CompareTo(Operations);
    }
}
