/*
 * Maps node classes to an ASTNodeType through one overload per class. Nodes call it as
 * TypeVisitor.GetASTNodeType(this), and the compiler picks the overload from the static type of
 * this, so no runtime type switch is needed. A new node class needs an overload for itself, or for
 * a class it derives from, before that call compiles. No overload takes IASTNode, so there is no
 * catch-all.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;

namespace ZaldeTec.Formulas.AST.BaseASTNode;

public interface IASTNodeTypeVisitor
{
    ASTNodeType GetASTNodeType(SimpleEntityASTNode node);
    ASTNodeType GetASTNodeType(SetEntityASTNode node);
    ASTNodeType GetASTNodeType(DistinctEntityASTNode node);
    ASTNodeType GetASTNodeType(NumberASTNode node);
    ASTNodeType GetASTNodeType(StringASTNode node);
    
    /// <summary>
    /// One overload per compare-value class, which gives each CompareValueTypeEnum kind its own
    /// entry, Unknown included, plus one for the compare operator.
    /// </summary>
    ASTNodeType GetASTNodeType(CompareDateTimeValueAstNode node);
    ASTNodeType GetASTNodeType(CompareIntValueAstNode node);
    ASTNodeType GetASTNodeType(CompareDoubleValueAstNode node);
    ASTNodeType GetASTNodeType(CompareVariableValueAstNode node);
    ASTNodeType GetASTNodeType(CompareUnknownValueAstNode node);
    ASTNodeType GetASTNodeType(CompareOperatorAstNode node);
    ASTNodeType GetASTNodeType(AmpersandOperationASTNode node);

    ASTNodeType GetASTNodeType(MathOperationPrimitiveASTNode node);

    /// <summary>
    /// Statement nodes, from the aggregate and filter forms through to constants.
    /// </summary>
    ASTNodeType GetASTNodeType(AggregateStatementWithFuncASTNode node);
    ASTNodeType GetASTNodeType(AggregateStatementWithOperationsASTNode node);
    ASTNodeType GetASTNodeType(EmbeddedStatementASTNode node);
    ASTNodeType GetASTNodeType(FilterASTNode node);
    ASTNodeType GetASTNodeType(FilterValuesAstNode node);
    ASTNodeType GetASTNodeType(TotalASTNode node);
    ASTNodeType GetASTNodeType(VariableExpressionASTNode node);
    ASTNodeType GetASTNodeType(AggregateStatementWithAggrGardeBexAstNode node);
    ASTNodeType GetASTNodeType(AggrGardeBexStatementASTNode node);
    ASTNodeType GetASTNodeType(ConstantsStatementASTNode node);
    ASTNodeType GetASTNodeType(BoolFunctionASTNode node);

    /// <summary>
    /// Overloads for the six collection classes, matching the six CollectionASTNodeEnum members;
    /// each collection node here calls the overload for its own class.
    /// </summary>
    ASTNodeType GetASTNodeType(OperationsASTNode node);
    ASTNodeType GetASTNodeType(AggregateStatementsASTNode node);
    ASTNodeType GetASTNodeType(ComplexCompareASTNode node);
    ASTNodeType GetASTNodeType(EntitiesASTNode node);
    ASTNodeType GetASTNodeType(ValuesASTNode node);
    ASTNodeType GetASTNodeType(ArgumentsASTNode node);

    /// <summary>
    /// Expression nodes, including IfFuncASTNode, its condition and result parts (see
    /// IfPartASTNodeEnum), EmbeddedIfASTNode and NotIfASTNode.
    /// </summary>
    ASTNodeType GetASTNodeType(OperationASTNode node);
    ASTNodeType GetASTNodeType(LogicAndExpressionASTNode node);
    ASTNodeType GetASTNodeType(LogicOrExpressionASTNode node);
    ASTNodeType GetASTNodeType(AggregationFunctionASTNode node);
    ASTNodeType GetASTNodeType(IfFuncASTNode node);
    ASTNodeType GetASTNodeType(IfResultASTNode node);
    ASTNodeType GetASTNodeType(IfConditionASTNode node);
    ASTNodeType GetASTNodeType(UnaryNegativeOperatorAstNode node);
    ASTNodeType GetASTNodeType(MathOperationExpressionASTNode node);
    ASTNodeType GetASTNodeType(GetSelectedCountExpressionAstNode node);
    ASTNodeType GetASTNodeType(GetFieldSelectionExpressionAstNode node);
    ASTNodeType GetASTNodeType(EmbeddedIfASTNode node);
    ASTNodeType GetASTNodeType(NotIfASTNode node);
}
