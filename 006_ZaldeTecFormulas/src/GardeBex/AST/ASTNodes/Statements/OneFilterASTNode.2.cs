/*
 * Filter statement variant whose equality counts a missing entity, or missing filter values, as a
 * match when both sides lack it.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class OneFilterASTNode : FilterASTNode
{
    public OneFilterASTNode(SetEntityASTNode entity, int startPositionSymbol, FilterValuesAstNode? filterValues = null) :
        base(
            entity,
            startPositionSymbol,
            filterValues)
    {
    }

    /// <summary>
    /// Builds a filter with neither an entity nor values, so no children are added.
    /// </summary>
    public OneFilterASTNode(int startPositionSymbol) : base(null, startPositionSymbol, null)
    {
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is OneFilterASTNode statements)
        {
            // When both are null this part counts as equal. When only the other side has one, the
            // null-conditional yields null, which is not 1, so the result is false.
            var entityCompare = (Entity != null || statements.Entity != null) ? Entity?.CompareTo(statements.Entity) == 1 : true;
            var valuesCompare = (FilterValues != null || statements.FilterValues != null) ? FilterValues?.CompareTo(statements.FilterValues) == 1 : true;
            return entityCompare && valuesCompare ? 1 : 0;
        }

        return 0;
    }
}
