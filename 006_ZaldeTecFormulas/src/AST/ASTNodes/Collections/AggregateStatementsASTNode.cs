/*
 * Wraps a fixed group of part-aggregate statement nodes as one AST node tagged as the
 * AggregateStatements collection kind. A visitor passed to it reaches the group node first and
 * then each statement.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Collections;

public sealed class AggregateStatementsASTNode : CollectionASTNode<PartAggregateStatementASTNode>
{
    public AggregateStatementsASTNode(IReadOnlyCollection<PartAggregateStatementASTNode> items,
        int startPositionSymbol)
        : base(CollectionASTNodeEnum.AggregateStatements, startPositionSymbol, items)
    {
    }

    /// <summary>
    /// Pre-order walk: the visitor sees the collection before any item, and items are visited in
    /// the order Items enumerates them.
    /// </summary>
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (PartAggregateStatementASTNode item in Items)
        {
            item.Access(visitor);
        }
    }

    public override ASTNodeType GetASTNodeType()
    {
        // The type is not worked out here; TypeVisitor decides it.
        return TypeVisitor.GetASTNodeType(this);
    }
}
