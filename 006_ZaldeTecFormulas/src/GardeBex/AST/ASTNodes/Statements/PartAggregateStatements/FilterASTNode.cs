/*
 * Abstract base for aggregate filters that hold an optional set entity and optional filter values.
 * When filter values exist, the constructor registers them as children followed by the entity;
 * otherwise it registers only the entity, if there is one. Access visits this node, then the
 * entity, then the filter values.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

/// <summary>
/// Класс описывает логику фильтрации агрегаций
/// </summary>
public abstract class FilterASTNode : PartAggregateStatementASTNode
{
    protected FilterASTNode(SetEntityASTNode entity, int startPositionSymbol, FilterValuesAstNode? filterValues = default)
        : base(StatementASTNodeEnum.Filter, startPositionSymbol)
    {
        Entity = entity;
        FilterValues = filterValues;

        if (FilterValues is not null)
            AddChildren([FilterValues, Entity]);
        else if (Entity is not null)
            AddChild(Entity);
    }


    public SetEntityASTNode? Entity { get; }

    public FilterValuesAstNode? FilterValues { get; }

    /// <summary>
    /// The visit order differs from the child order: the entity is walked before the filter values
    /// here, while the children list puts the filter values first.
    /// </summary>
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Entity?.Access(visitor);
        FilterValues?.Access(visitor);
    }


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);
}
