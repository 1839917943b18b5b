/*
 * Represents an aggregate over an operations node, with optional filter or total statements in
 * front. Access visits the node, then the statements if any, then the operations. Equality looks
 * only at the operations, so two nodes with different statements compare as equal whenever their
 * operations do.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class AggregateStatementWithOperationsASTNode : AggregateStatementASTNode
{
    /// <summary>
    /// Chains to the main constructor with no statements, so the operations node is the only child.
    /// </summary>
    public AggregateStatementWithOperationsASTNode(OperationsASTNode items, int startPositionSymbol) : this(null, items, startPositionSymbol)
    {
    }

    /// <summary>
    /// An operations aggregate with its optional filter/total statements (aggrArgs), as the
    /// grammar allows for aggrOp; with statements, they become the first child.
    /// </summary>
    public AggregateStatementWithOperationsASTNode(AggregateStatementsASTNode? statements, OperationsASTNode items, int startPositionSymbol) : base(
        StatementASTNodeEnum.AggregateWithOperations, startPositionSymbol)
    {
        Statements = statements;
        Operations = items;
        if (statements is not null)
        {
            AddChild(statements);
        }
        AddChild(items);
    }

    public AggregateStatementsASTNode? Statements { get; }

    public OperationsASTNode Operations { get; }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Statements?.Access(visitor);
        Operations.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override int CompareTo(IASTNode? other)
    {
        if (other is not AggregateStatementWithOperationsASTNode asOther)
        {
            return 0;
        }

        // The call runs on the other node's operations with this node's as the argument, and
        // Statements plays no part.
        return asOther.Operations.CompareTo(Operations);
    }
}
