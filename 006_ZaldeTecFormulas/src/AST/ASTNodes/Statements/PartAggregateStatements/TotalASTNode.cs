/*
 * Grouping statement of the Total kind that owns an entities list as its single child; visitors
 * see this node first, then the entities.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;

public sealed class TotalASTNode : GroupASTNode
{
    public TotalASTNode(EntitiesASTNode entities, int startPositionSymbol) : base(StatementASTNodeEnum.Total, startPositionSymbol)
    {
        Entities = entities;
        AddChild(Entities);
    }

    /// <summary>
    /// Builds an empty entities list at the same position as the statement.
    /// </summary>
    public TotalASTNode(int startPositionSymbol) : this(new EntitiesASTNode(startPositionSymbol),
        startPositionSymbol)
    {
    }

    public EntitiesASTNode Entities { get; }
    
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Entities?.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
    
    #region IHashASTNode

    /// <summary>
    /// The result is the entities' own comparison score; a node of any other type scores 0.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is TotalASTNode totalNode ? Entities.CompareTo(totalNode.Entities) : 0;

    #endregion
}
