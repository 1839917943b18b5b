/*
 * Collects the entities that a formula's AST names directly. It appends one FormulaEntity to
 * Entities for each simple or distinct entity node, for each field-selection and selected-count
 * expression (taken from its nested simple entity), and for a bool function whose statement type
 * is IsNullMainEntity. Every other Visit override has an empty body and does not call base, so
 * those nodes add nothing and nothing beneath them is reached through this class. Entities is a
 * plain list that is never cleared, so a repeated entity appears once per visit and results pile
 * up across trees visited with the same instance.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.MathExpression;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Models;

namespace ZaldeTec.Formulas.AST.Extensions;

/// <summary>
/// Визитор для получения первичной сущности. 
/// </summary>
internal sealed class MainEntityVisitor : ASTTreeVisitor
{
    /// <summary>
    /// Найденные первичные сущности
    /// </summary>
    public List<FormulaEntity> Entities { get; private set; } = new List<FormulaEntity>();

    public MainEntityVisitor() : base(null)
    {
    }

    public override void Visit(SimpleEntityASTNode node)
    {
        // Wraps the node's Value as it is; there is no check for an entity already in the list, so
        // duplicates stay.
        Entities.Add(new FormulaEntity(node.Value));
    }

    public override void Visit(DistinctEntityASTNode node)
    {
        // Distinct entities are recorded exactly like simple ones, and the distinct marker is not
        // kept in the FormulaEntity.
        Entities.Add(new FormulaEntity(node.Value));
    }

    /// <summary>
    /// Set entities are ignored, so they never add anything to Entities.
    /// </summary>
    public override void Visit(SetEntityASTNode node)
    {
    }

    public override void Visit(NumberASTNode node)
    {
    }

    public override void Visit(StringASTNode node)
    {
    }

    public override void Visit(CompareDateTimeValueAstNode node)
    {
    }

    public override void Visit(CompareIntValueAstNode node)
    {
    }

    public override void Visit(CompareVariableValueAstNode node)
    {
    }

    public override void Visit(CompareUnknownValueAstNode node)
    {
    }

    public override void Visit(CompareOperatorAstNode node)
    {
    }

    public override void Visit(MathOperationPrimitiveASTNode node)
    {
    }

    public override void Visit(MathOperationExpressionASTNode node)
    {
    }

    public override void Visit(MathCeilExpressionAstNode node)
    {
    }

    public override void Visit(MathFloorExpressionAstNode node)
    {
    }

    public override void Visit(MathRoundExpressionAstNode node)
    {
    }

    public override void Visit(MathModExpressionAstNode node)
    {
    }

    public override void Visit(MathFabsExpressionAstNode node)
    {
    }

    public override void Visit(GetFieldSelectionExpressionAstNode node)
    {
        // The entity comes from the expression's nested SimpleEntityASTNode, not from the
        // expression node itself, and that nested node is read directly rather than visited.
        Entities.Add(new FormulaEntity(node.SimpleEntityASTNode.Value));
    }

    public override void Visit(GetSelectedCountExpressionAstNode node)
    {
        // Works like field selection: the selected-count expression adds the Value of its nested
        // simple entity.
        Entities.Add(new FormulaEntity(node.SimpleEntityASTNode.Value));
    }

    public override void Visit(AmpersandOperationASTNode node)
    {
    }

    public override void Visit(AggregateStatementWithFuncASTNode node)
    {
    }

    public override void Visit(AggregateStatementWithOperationsASTNode node)
    {
    }

    public override void Visit(EmbeddedStatementASTNode node)
    {
    }

    public override void Visit(FilterASTNode node)
    {
    }

    public override void Visit(FilterValuesAstNode node)
    {
    }

    public override void Visit(TotalASTNode node)
    {
    }

    public override void Visit(VariableExpressionASTNode node, CancellationToken cToken = new CancellationToken())
    {
    }

    public override void Visit(AggregateStatementWithAggrGardeBexAstNode node)
    {
    }

    public override void Visit(AggrGardeBexStatementASTNode node)
    {
    }

    public override void Visit(ConstantsStatementASTNode node)
    {
    }

    public override void Visit(BoolFunctionASTNode node)
    {
        // Only the IsNullMainEntity statement type yields an entity; any other bool function adds
        // nothing.
        if (node.StatementType == StatementASTNodeEnum.IsNullMainEntity)
        {
            Entities.Add(new FormulaEntity(node.EntityASTNode.Value));
        }
    }

    public override void Visit(OperationsASTNode node)
    {
    }

    public override void Visit(AggregateStatementsASTNode node)
    {
    }

    public override void Visit(ComplexCompareASTNode node)
    {
    }

    public override void Visit(EntitiesASTNode node)
    {
    }

    public override void Visit(ValuesASTNode node)
    {
    }

    public override void Visit(ArgumentsASTNode node)
    {
    }

    public override void Visit(OperationASTNode node)
    {
    }

    public override void Visit(AggregationFunctionASTNode node)
    {
    }

    public override void Visit(IfFuncASTNode node)
    {
    }

    public override void Visit(IfResultASTNode node)
    {
    }

    public override void Visit(IfConditionASTNode node)
    {
    }

    public override void Visit(UnaryNegativeOperatorAstNode node)
    {
    }

    /// <summary>
    /// Logical And and Or nodes add nothing, and their operands are not walked here, so entities
    /// inside them are not collected by this class.
    /// </summary>
    public override void Visit(LogicAndExpressionASTNode node)
    {
    }

    public override void Visit(LogicOrExpressionASTNode node)
    {
    }
}
