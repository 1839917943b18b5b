/*
 * Declares one overload per AST node class that maps a node to an ASTNodeType value from the core
 * enums, so classification can live in one implementing class instead of in each node. IMetaInfo
 * pairs a parameterless GetASTNodeType with SetTypeVisitor, which accepts an implementation of
 * this interface. C# picks among these overloads at compile time from the argument's static type,
 * so the caller must hold the concrete node type; a reference typed only as a base node or
 * IASTNode matches none of them. The node set differs from IASTTreeVisitor's.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

/// <summary>
/// Adding a node class that needs classification means adding an overload here, and every
/// implementation must then supply it, because the interface gives no default bodies.
/// </summary>
public interface IASTNodeTypeVisitor
{
    /// <summary>
    /// Simple, set and distinct entity nodes each have their own overload, so an implementation can
    /// give them different ASTNodeType values.
    /// </summary>
    public ASTNodeType GetASTNodeType(SimpleEntityASTNode node);
    public ASTNodeType GetASTNodeType(SetEntityASTNode node);
    public ASTNodeType GetASTNodeType(DistinctEntityASTNode node);
    public ASTNodeType GetASTNodeType(NumberASTNode node);
    public ASTNodeType GetASTNodeType(StringASTNode node);
    /// <summary>
    /// Compare-value nodes are split by value kind (date-time, int, double, variable, unknown), and
    /// the operator node has an overload separate from the value nodes.
    /// </summary>
    public ASTNodeType GetASTNodeType(CompareDateTimeValueAstNode node);
    public ASTNodeType GetASTNodeType(CompareIntValueAstNode node);
    public ASTNodeType GetASTNodeType(CompareDoubleValueAstNode node);
    public ASTNodeType GetASTNodeType(CompareVariableValueAstNode node);
    public ASTNodeType GetASTNodeType(CompareUnknownValueAstNode node);
    public ASTNodeType GetASTNodeType(CompareOperatorAstNode node);
    public ASTNodeType GetASTNodeType(AmpersandOperationASTNode node);
    public ASTNodeType GetASTNodeType(MathOperationPrimitiveASTNode node);
    public ASTNodeType GetASTNodeType(AggregateStatementWithFuncASTNode node);
    public ASTNodeType GetASTNodeType(AggregateStatementWithOperationsASTNode node);
    public ASTNodeType GetASTNodeType(EmbeddedStatementASTNode node);
    public ASTNodeType GetASTNodeType(FilterASTNode node);
    public ASTNodeType GetASTNodeType(FilterValuesAstNode node);
    public ASTNodeType GetASTNodeType(TotalASTNode node);
    /// <summary>
    /// VariableExpressionASTNode has an overload here but no Visit overload in IASTTreeVisitor,
    /// which instead lists VariableConstantExpressionASTNode and VariableTextExpressionASTNode.
    /// </summary>
    public ASTNodeType GetASTNodeType(VariableExpressionASTNode node);
    public ASTNodeType GetASTNodeType(AggregateStatementWithAggrGardeBexAstNode node);
    /// <summary>
    /// AggregateStatementWithAggrGardeBexAstNode and AggrGardeBexStatementASTNode are
    /// distinct types and each needs its own mapping.
    /// </summary>
    public ASTNodeType GetASTNodeType(AggrGardeBexStatementASTNode node);
    public ASTNodeType GetASTNodeType(ConstantsStatementASTNode node);
    public ASTNodeType GetASTNodeType(BoolFunctionASTNode node);
    public ASTNodeType GetASTNodeType(OperationsASTNode node);
    public ASTNodeType GetASTNodeType(AggregateStatementsASTNode node);
    public ASTNodeType GetASTNodeType(ComplexCompareASTNode node);
    public ASTNodeType GetASTNodeType(EntitiesASTNode node);
    public ASTNodeType GetASTNodeType(ValuesASTNode node);
    public ASTNodeType GetASTNodeType(ArgumentsASTNode node);
    public ASTNodeType GetASTNodeType(OperationASTNode node);
    /// <summary>
    /// The And and Or logic nodes are distinct types, so each is mapped on its own.
    /// </summary>
    public ASTNodeType GetASTNodeType(LogicAndExpressionASTNode node);
    public ASTNodeType GetASTNodeType(LogicOrExpressionASTNode node);
    public ASTNodeType GetASTNodeType(AggregationFunctionASTNode node);
    public ASTNodeType GetASTNodeType(IfFuncASTNode node);
    public ASTNodeType GetASTNodeType(IfResultASTNode node);
    public ASTNodeType GetASTNodeType(IfConditionASTNode node);
    public ASTNodeType GetASTNodeType(UnaryNegativeOperatorAstNode node);
    public ASTNodeType GetASTNodeType(MathOperationExpressionASTNode node);
    public ASTNodeType GetASTNodeType(GetSelectedCountExpressionAstNode node);
    public ASTNodeType GetASTNodeType(GetFieldSelectionExpressionAstNode node);
    /// <summary>
    /// NowExpressionAstNode is the only date expression with a mapping here; the other date nodes,
    /// the Math* function nodes and the String* nodes visited by IASTTreeVisitor have no overload
    /// in this interface.
    /// </summary>
    public ASTNodeType GetASTNodeType(NowExpressionAstNode node);
    public ASTNodeType GetASTNodeType(EmbeddedIfASTNode node);
    public ASTNodeType GetASTNodeType(NotIfASTNode node);
}
