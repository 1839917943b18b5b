/*
 * Declares the traversal side of the visitor pattern over the GardeBex AST: one Visit overload per
 * concrete node class, all returning void. Since nothing is returned, an implementation has to
 * keep its results, such as computed values or generated output, in its own state between calls,
 * and it decides the order in which children are visited. As with the type visitor, overloads are
 * chosen from the argument's static type at compile time, so the concrete node type must be known
 * where Visit is called. Only the variable-constant overload takes a cancellation token.
 */
using System.Threading;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

/// <summary>
/// Any new node class that should be traversed needs an overload here, and every implementing
/// visitor must add it, since there are no default bodies.
/// </summary>
public interface IASTTreeVisitor
{
    void Visit(SimpleEntityASTNode node);
    void Visit(SetEntityASTNode node);
    void Visit(DistinctEntityASTNode node);
    void Visit(NumberASTNode node);
    void Visit(StringASTNode node);
    void Visit(CompareDateTimeValueAstNode node);
    void Visit(CompareIntValueAstNode node);
    void Visit(CompareDoubleValueAstNode node);
    void Visit(CompareVariableValueAstNode node);
    void Visit(CompareUnknownValueAstNode node);
    void Visit(CompareOperatorAstNode node);
    void Visit(AmpersandOperationASTNode node);
    void Visit(MathOperationPrimitiveASTNode node);
    void Visit(AggregateStatementWithFuncASTNode node);
    void Visit(AggregateStatementWithOperationsASTNode node);
    void Visit(EmbeddedStatementASTNode node);
    void Visit(FilterASTNode node);
    void Visit(FilterValuesAstNode node);
    void Visit(TotalASTNode node);
    /// <summary>
    /// The two aggregate-with-GardeBex node types get separate Visit overloads, mirroring their
    /// separate type mappings.
    /// </summary>
    void Visit(AggregateStatementWithAggrGardeBexAstNode node);
    void Visit(AggrGardeBexStatementASTNode node);
    void Visit(ConstantsStatementASTNode node);
    void Visit(BoolFunctionASTNode node);
    void Visit(OperationsASTNode node);
    void Visit(AggregateStatementsASTNode node);
    void Visit(ComplexCompareASTNode node);
    void Visit(EntitiesASTNode node);
    void Visit(ValuesASTNode node);
    void Visit(ArgumentsASTNode node);
    void Visit(OperationASTNode node);
    void Visit(LogicAndExpressionASTNode node);
    void Visit(LogicOrExpressionASTNode node);
    void Visit(AggregationFunctionASTNode node);
    void Visit(IfFuncASTNode node);
    void Visit(IfResultASTNode node);
    void Visit(IfConditionASTNode node);
    void Visit(UnaryNegativeOperatorAstNode node);
    void Visit(MathOperationExpressionASTNode node);
    /// <summary>
    /// Ceil, floor, round, mod and fabs each have a dedicated node type and overload rather than
    /// one shared function node.
    /// </summary>
    void Visit(MathCeilExpressionAstNode node);
    void Visit(MathFloorExpressionAstNode node);
    void Visit(MathRoundExpressionAstNode node);
    void Visit(MathModExpressionAstNode node);
    void Visit(MathFabsExpressionAstNode node);
    void Visit(GetFieldSelectionExpressionAstNode node);
    void Visit(GetSelectedCountExpressionAstNode node);
    void Visit(CompareOperationAstNode node);
    /// <summary>
    /// The token defaults to default(CancellationToken), which can never be cancelled. In C# an
    /// optional parameter's default comes from the declaration the call binds to, so a call through
    /// this interface that omits the token gets this default even if an implementation declares a
    /// different one.
    /// </summary>
    void Visit(VariableConstantExpressionASTNode node,CancellationToken cToken = default);
    void Visit(VariableTextExpressionASTNode node);
    void Visit(EmbeddedIfASTNode node);
    void Visit(NotIfASTNode node);
    /// <summary>
    /// String functions from Left through Subfield each have their own node type and overload.
    /// </summary>
    void Visit(StringLeftExpressionAstNode node);
    void Visit(StringRightExpressionAstNode node);
    void Visit(StringMidExpressionAstNode node);
    void Visit(StringLtrimExpressionAstNode node);
    void Visit(StringRtrimExpressionAstNode node);
    void Visit(StringTrimExpressionAstNode node);
    void Visit(StringUpperExpressionAstNode node);
    void Visit(StringLowerExpressionAstNode node);
    void Visit(StringCapitalizeExpressionAstNode node);
    void Visit(StringLenExpressionAstNode node);
    void Visit(StringReplaceExpressionAstNode node);
    void Visit(StringSubfieldExpressionAstNode node);
    /// <summary>
    /// Date functions, including start and end nodes for month, quarter and year, likewise get one
    /// overload per node type.
    /// </summary>
    void Visit(DateExpressionAstNode node);
    void Visit(TodayExpressionAstNode node);
    void Visit(AddMonthsExpressionAstNode node);
    void Visit(AddYearsExpressionAstNode node);
    void Visit(IntervalExpressionAstNode node);
    void Visit(MakeDateExpressionAstNode node);
    void Visit(QuarterStartExpressionAstNode node);
    void Visit(QuarterEndExpressionAstNode node);
    void Visit(YearStartExpressionAstNode node);
    void Visit(YearEndExpressionAstNode node);
    void Visit(MonthStartExpressionAstNode node);
    void Visit(MonthEndExpressionAstNode node);
    void Visit(NowExpressionAstNode node);
    /// <summary>
    /// ConcatAggregationFunctionASTNode is visited through its own overload, separate from
    /// AggregationFunctionASTNode.
    /// </summary>
    void Visit(ConcatAggregationFunctionASTNode node);
}
