/*
 * A filter node for the dollar form that reuses FilterASTNode's storage of an optional set entity
 * and optional filter values, and only supplies its own comparison.
 */
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class DollarFilterASTNode : FilterASTNode
{
    public DollarFilterASTNode(SetEntityASTNode? entity, int startPositionSymbol,
        FilterValuesAstNode? filterValues = null) : base(entity, startPositionSymbol, filterValues)
    {
    }

    public DollarFilterASTNode(int startPositionSymbol) : base(null, startPositionSymbol, null)
    {
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not DollarFilterASTNode asOther)
        {
            return 0;
        }

        if (Children.Count != other.Children.Count)
        {
            return 0;
        }

        // Entity is dereferenced with !, so it must be present on this node when compared.
        var cmpResult = Entity!.CompareTo(asOther.Entity) == 1;

        // Filter values must be present on both sides or on neither. With both absent, the result
        // rests on the entity alone.
        if (FilterValues != null && asOther.FilterValues != null)
        {
            cmpResult = cmpResult && FilterValues.CompareTo(asOther.FilterValues) == 1;
        }
        else if (FilterValues != null && asOther.FilterValues == null ||
                 FilterValues == null && asOther.FilterValues != null)
        {
            return 0;
        }

        return cmpResult ? 1 : 0;
    }
}
