/*
 * Concrete filter node built on FilterASTNode. The first constructor takes a set entity and
 * optional filter values; the second takes neither. Two nodes are Equals only when their entities
 * match and their filter values match, and two absent parts also count as matching.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

/// <summary>
/// Класс описывает OneFilter (результирующая сущность <see cref="Entity"/> уникальный тоьлко по фильтрующим сущностям listEntityToFilter)
/// </summary>
public sealed class OneFilterASTNode : FilterASTNode
{
    public OneFilterASTNode(SetEntityASTNode entity, int startPositionSymbol, FilterValuesAstNode? filterValues = default)
        : base(entity, startPositionSymbol, filterValues)
    {
    }

    public OneFilterASTNode(int startPositionSymbol)
        : base(default, startPositionSymbol)
    {
    }


    public override int CompareTo(IASTNode? other)
    {
        // Any other node type, or null, yields default, which is 0.
        if (other is not OneFilterASTNode otherNode)
            return default;

        // True when both entities are null, or when this entity compares Equals to the other. If
        // this entity is null and the other is not, ?. yields null, which is not equal to Equals,
        // so the result is false.
        var isEntityEquals = Entity is null && otherNode.Entity is null
                             || Entity?.CompareTo(otherNode.Entity) == CoincidenceResult.Equals;

        var isFilterValuesEquals = FilterValues is null && otherNode.FilterValues is null
                                   || FilterValues?.CompareTo(otherNode.FilterValues) == CoincidenceResult.Equals;

        return isEntityEquals && isFilterValuesEquals
            ? CoincidenceResult.Equals
            : CoincidenceResult.NotEquals;
    }
}
