/*
 * Extends the main entity collection so that set-entity nodes also add their value as a formula
 * entity.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.Models;

namespace ZaldeTec.Formulas.GardeBex.AST.Extensions;

internal sealed class ExtendedEntityVisitor : MainEntityVisitor
{
    public override void Visit(SetEntityASTNode node)
    {
        Entities.Add(new FormulaEntity(node.Value));
    }
}
