/*
 * Total statement in the group family that owns a collection of entities as its only child.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;



namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

public sealed class
    TotalASTNode : GroupASTNode
{
    public TotalASTNode(EntitiesASTNode entities, int startPositionSymbol) : base(
        statementType: StatementASTNodeEnum.Total,
        startPositionSymbol: startPositionSymbol)
    {
        Entities = entities;
        AddChild(Entities);
    }

    /// <summary>
    /// The position-only constructor supplies an empty entity collection at the same position, so
    /// Entities is set on this path as well.
    /// </summary>
    public TotalASTNode(int startPositionSymbol) : this(
        new EntitiesASTNode(startPositionSymbol: startPositionSymbol),
        startPositionSymbol: startPositionSymbol
    )
    {
    }

    public EntitiesASTNode? Entities { get; }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Entities?.Access(visitor);
    }
    
    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    /// <summary>
    /// Once the other node is confirmed to be a TotalASTNode, the result is whatever CompareTo on
    /// the two entity collections returns.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is not TotalASTNode astNode
            ? 0
            : Entities.CompareTo(astNode.Entities);
}
