/*
 * Collects formula entities from a parsed tree by overriding the visits for entity, selection,
 * count, null-check and concatenation nodes. Each value it finds is added to a list that callers
 * read after the walk.
 */
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.Models;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

namespace ZaldeTec.Formulas.GardeBex.AST.Extensions;

internal class MainEntityVisitor : ASTTreeVisitor
{
    /// <summary>
    /// Keeps duplicates and visit order, and callers remove duplicates when they turn it into a
    /// set.
    /// </summary>
    public List<FormulaEntity> Entities { get; } = [];

    public MainEntityVisitor() : base(null)
    {
    }

    public override void Visit(SimpleEntityASTNode node)
    {
        Entities.Add(new FormulaEntity(node.Value));
    }

    public override void Visit(DistinctEntityASTNode node)
    {
        Entities.Add(new FormulaEntity(node.Value));
    }

    public override void Visit(GetFieldSelectionExpressionAstNode node)
    {
        Entities.Add(new FormulaEntity(node.SimpleEntityASTNode.Value));
    }

    public override void Visit(GetSelectedCountExpressionAstNode node)
    {
        Entities.Add(new FormulaEntity(node.SimpleEntityASTNode.Value));
    }

    public override void Visit(BoolFunctionASTNode node)
    {
        // Only the null-check-on-main-entity statement kind records its entity, so other bool
        // functions add nothing here.
        if (node.StatementType == StatementASTNodeEnum.IsNullMainEntity)
        {
            Entities.Add(new FormulaEntity(node.EntityASTNode.Value));
        }
    }
    public override void Visit(ConcatAggregationFunctionASTNode node)
    {
        // A concatenation adds only its sort weight, and only when one is present.
        if (node.SortWeight != null)
        {
            Entities.Add(new FormulaEntity(node.SortWeight.Value));
        }
    }
}
