/*
 * Gives two ways to gather formula entities from a parsed tree. Each one runs a new visitor over
 * the root and turns its list into a set.
 */
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Models;

namespace ZaldeTec.Formulas.GardeBex.AST.Extensions;

public static class FieldsASTNodeExtensions
{
    public static HashSet<FormulaEntity> GetAggregationalFieldAliases(this IASTNode root)
    {
        var visitor = new MainEntityVisitor();
        root.Access(visitor);
        return visitor.Entities.ToHashSet();
    }

    /// <summary>
    /// Works like the aggregational variant, but set-entity nodes are also counted.
    /// </summary>
    public static HashSet<FormulaEntity> GetFieldAliases(this IASTNode root)
    {
        var visitor = new ExtendedEntityVisitor();
        root.Access(visitor);
        return visitor.Entities.ToHashSet();
    }

}
