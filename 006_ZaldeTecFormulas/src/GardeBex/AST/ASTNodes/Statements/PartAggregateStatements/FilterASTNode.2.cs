/*
 * Abstract filter statement that holds an optional set entity and optional include or exclude
 * values, and tags itself with the Filter statement kind.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Abstractions.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

public abstract class FilterASTNode : PartAggregateStatementASTNode
{
    protected FilterASTNode(
        SetEntityASTNode? entity,
        int startPositionSymbol,
        FilterValuesAstNode? filterValues = null
    ) : base(
        statementType: StatementASTNodeEnum.Filter,
        startPositionSymbol: startPositionSymbol
    )
    {
        Entity = entity;
        FilterValues = filterValues is null ? null : filterValues;

        // When values exist, children are registered with the values first and the entity second;
        // otherwise only a non-null entity is added. With neither, the node gets no children.
        if (FilterValues is not null)
            AddChildren(FilterValues, Entity);
        else if (Entity is not null)
            AddChild(Entity);
    }

    public SetEntityASTNode? Entity { get; }

    public FilterValuesAstNode? FilterValues { get; }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        // Traversal goes to the node, then the entity, then the values, which is a different order
        // from the one the children were added in.
        Entity?.Access(visitor);
        FilterValues?.Access(visitor);
    }
    
    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }
}
