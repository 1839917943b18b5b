/*
 * Declares the contract for walking a formula syntax tree, with one Visit overload for each
 * concrete node kind: entities, literals, comparison values, aggregates, filters, logic,
 * if-constructs, and math and string functions. The overload that runs is picked from the
 * compile-time type of the argument passed. Every Visit returns void, so any value a walk produces
 * has to be kept in the implementing visitor's own state.
 */
using System.Threading;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.MathExpression;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;

namespace ZaldeTec.Formulas.AST.BaseASTNode {
    /// <summary>
    /// Adding a node type means adding an overload here, and every implementing class must then
    /// supply it before it compiles.
    /// </summary>
    public interface IASTTreeVisitor {
        void Visit(SimpleEntityASTNode node);
        void Visit(SetEntityASTNode node);
        void Visit(DistinctEntityASTNode node);
        void Visit(NumberASTNode node);
        void Visit(StringASTNode node);
        /// <summary>
        /// The five Compare*Value overloads cover the value forms a comparison node can take:
        /// date-time, int, double, variable and unknown.
        /// </summary>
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
        void Visit(MathCeilExpressionAstNode node);
        void Visit(MathFloorExpressionAstNode node);
        void Visit(MathRoundExpressionAstNode node);
        void Visit(MathModExpressionAstNode node);
        void Visit(MathFabsExpressionAstNode node);
        void Visit(GetFieldSelectionExpressionAstNode node);
        void Visit(GetSelectedCountExpressionAstNode node);
        void Visit(CompareOperationAstNode node);
        /// <summary>
        /// This is the only overload that takes a CancellationToken, and it defaults to none, so
        /// callers may pass just the node. A default declared on an interface member applies only
        /// to calls made through the interface; a call made through the implementing class uses
        /// that class's own default.
        /// </summary>
        void Visit(VariableExpressionASTNode node, CancellationToken cToken = default(CancellationToken));
        void Visit(EmbeddedIfASTNode node);
        void Visit(NotIfASTNode node);
        /// <summary>
        /// The string function overloads run from here to the end, and each still needs its own
        /// method even where implementations treat them alike.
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
    }
}
