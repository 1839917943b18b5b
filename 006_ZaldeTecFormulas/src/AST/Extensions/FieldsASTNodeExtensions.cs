namespace ZaldeTec.Formulas.AST.Extensions;

using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Models;

/// <summary>
/// <see cref="IASTNode"/> extension.
/// </summary>
public static class FieldsASTNodeExtensions
{
    /// <summary>
    /// Возвращает основную сущность агрегационного выражения.
    /// </summary>
    /// <param name="root">Дерево которое нужно обойти.</param>
    public static HashSet<FormulaEntity> GetAggregationalFieldAliases(this IASTNode root)
    {
        var visitor = new MainEntityVisitor();
        root.Access(visitor);

        // Converting to a set drops entities the visitor collected more than once, so each one
        // appears a single time however often the formula refers to it.
        return visitor.Entities.ToHashSet();
    }
}
