/*
 * Holds a sequence of aggregate statement parts as one collection node of the AggregateStatements
 * kind. A visitor sees this node first and then each statement in Items order, and each statement
 * passes the visitor on to its own children.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;

public sealed class AggregateStatementsASTNode : CollectionASTNode<PartAggregateStatementASTNode>
{
    public AggregateStatementsASTNode(IReadOnlyCollection<PartAggregateStatementASTNode> items, int startPositionSymbol)
        : base(CollectionASTNodeEnum.AggregateStatements, startPositionSymbol, items)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (PartAggregateStatementASTNode statement in Items)
        {
            statement.Access(visitor);
        }
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
}
