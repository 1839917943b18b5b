/*
 * Grouping node over a set of entities, without aggregation. The first constructor registers the
 * given entities as its only child. The second builds an empty EntitiesASTNode at the same
 * position, so it never leaves Entities null. Access visits this node, then the entities.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

/// <summary>
/// Класс описывает группировку без агрегирования
/// </summary>
public sealed class TotalASTNode : GroupASTNode
{
    public TotalASTNode(EntitiesASTNode entities, int startPositionSymbol)
        : base(StatementASTNodeEnum.Total, startPositionSymbol)
    {
        Entities = entities;
        AddChild(Entities);
    }

    public TotalASTNode(int startPositionSymbol)
        : this(new EntitiesASTNode(startPositionSymbol), startPositionSymbol)
    {
    }


    public EntitiesASTNode? Entities { get; }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Entities?.Access(visitor);
    }


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);


    /// <summary>
    /// Hands over to the entities comparison. A node of another type gives the plain integer 0.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is TotalASTNode otherValue ? Entities.CompareTo(otherValue.Entities) : 0;
}
