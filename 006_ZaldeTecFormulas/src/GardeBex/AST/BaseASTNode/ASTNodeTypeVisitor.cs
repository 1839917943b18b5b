using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.Helpers;

namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode
{
    /// <summary>
    /// Класс опредения типа данных
    /// </summary>
    public class ASTNodeTypeVisitor : IASTNodeTypeVisitor
    {
        #region SimpleEntityAst

        /// <summary>
        /// Получение типа ASTNode для обработки SimpleEntityASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(SimpleEntityASTNode node)
        {
            // Entity references report Void. Under the rules below, a Void operand makes And, Or
            // and embedded if report Void, and collection typing ignores it. The method is
            // virtual, so a subclass can return a concrete type.
            return ASTNodeType.Void;
        }

        #endregion

        #region SetEntityAst

        /// <summary>
        /// Получение типа ASTNode для обработки SetEntityASTNode 
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(SetEntityASTNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region DistinctEntityAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки DistinctEntityASTNode 
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(DistinctEntityASTNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region NumberAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки NumberASTNode 
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(NumberASTNode node)
        {
            // A value with no fractional part types as Int even if it was written with a decimal
            // point, so 3.0 gives Int. 2.5 gives Double, and -2.5 gives Double because
            // Math.Truncate(-2.5) is -2 and the difference is -0.5.
            return node.Value - Math.Truncate(node.Value) == 0 ? ASTNodeType.Int : ASTNodeType.Double;
        }

        #endregion

        #region StringAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки StringASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(StringASTNode node)
        {
            return ASTNodeType.String;
        }

        #endregion

        #region CompareDateTimeValueAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки CompareDateTimeValueAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(CompareDateTimeValueAstNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region CompareIntValueAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки CompareIntValueAstNode 
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(CompareIntValueAstNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region CompareDoubleValueAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки CompareDoubleValueAstNode 
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(CompareDoubleValueAstNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region CompareVariableValueAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки CompareVariableValueAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(CompareVariableValueAstNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region CompareUnknownValueAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки CompareUnknownValueAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(CompareUnknownValueAstNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region CompareOperationAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки CompareOperatorAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(CompareOperatorAstNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region MathOperationPrimitiveAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки MathOperationPrimitiveASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public ASTNodeType GetASTNodeType(MathOperationPrimitiveASTNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region AmpersandOperationASTNode

        /// <summary>
        /// Получение типа ASTNode для обработки AmpersandOperationASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(AmpersandOperationASTNode node)
        {
            // Concatenation always gives String whatever the operands are, so 1 & 2 gives String.
            return ASTNodeType.String;
        }

        #endregion

        #region AggregateStatementWithFuncAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки AggregateStatementWithFuncASTNode 
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(AggregateStatementWithFuncASTNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region AggregateStatementWithOperationsAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки AggregateStatementWithOperationsASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(AggregateStatementWithOperationsASTNode node)
        {
            // An aggregate with operations takes the type of its operations collection, so it
            // follows the Double, Int, String ranking of GetTypeForCollection.
            return node.Operations.GetASTNodeType();
        }

        #endregion

        #region EmbeddedStatementAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки EmbeddedStatementASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(EmbeddedStatementASTNode node)
        {
            return node.EmbeddedStatement.GetASTNodeType();
        }

        #endregion

        #region FilterAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки FilterASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(FilterASTNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region FilterValuesAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки FilterValuesAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(FilterValuesAstNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region TotalAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки TotalASTNode у некоторых функций в качестве параментра можно указать такой узел
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(TotalASTNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region VariableExpressionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки VariableExpressionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(VariableExpressionASTNode node)
        {
            return ASTNodeType.Void;
        }

        #endregion

        #region AggrGardeBexStatementAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки AggregateStatementWithAggrGardeBexAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(AggregateStatementWithAggrGardeBexAstNode node)
        {
            return node.AggrGardeBexEntity.GetASTNodeType();
        }

        /// <summary>
        /// Получение типа ASTNode для обработки AggrGardeBexStatementASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(AggrGardeBexStatementASTNode node)
        {
            return node.EmbeddedFunction.GetASTNodeType();
        }

        #endregion

        #region ConstantsStatementAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки ConstantsStatementASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public ASTNodeType GetASTNodeType(ConstantsStatementASTNode node)
        {
            // Void is only the starting value. Every handled case overwrites it, and any other
            // kind throws.
            var resultType = ASTNodeType.Void;
            switch (node.TypeConstants)
            {
                case ConstantsStatementASTNode.TypeConstantsASTNode.Null:
                {
                    resultType = ASTNodeType.Null;
                    break;
                }
                case ConstantsStatementASTNode.TypeConstantsASTNode.True:
                case ConstantsStatementASTNode.TypeConstantsASTNode.False:
                {
                    resultType = ASTNodeType.Bool;
                    break;
                }

                default:
                    // A constant kind other than Null, True or False throws instead of typing as
                    // Void, so a new constant kind needs a case here.
                    throw new ArgumentOutOfRangeException();
            }

            return resultType;
        }

        #endregion

        #region BoolFunctionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки BoolFunctionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(BoolFunctionASTNode node)
        {
            return ASTNodeType.Bool;
        }

        #endregion

        #region OperationsAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки OperationsASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(OperationsASTNode node)
        {
            // Operation lists, aggregate lists, compare lists, entities, values and arguments all
            // share the collection ranking, so each of them is Double if any child is Double.
            return GetTypeForCollection(node);
        }

        #endregion

        #region AggregateStatementsAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки AggregateStatementsASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(AggregateStatementsASTNode node)
        {
            return GetTypeForCollection(node);
        }

        #endregion

        #region ComplexCompareAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки ComplexCompareASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(ComplexCompareASTNode node)
        {
            return GetTypeForCollection(node);
        }

        #endregion

        #region EntitiesAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки EntitiesASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(EntitiesASTNode node)
        {
            return GetTypeForCollection(node);
        }

        #endregion

        #region ValuesAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки ValuesASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(ValuesASTNode node)
        {
            return GetTypeForCollection(node);
        }

        #endregion

        #region ArgumentsAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки ArgumentsASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(ArgumentsASTNode node)
        {
            return GetTypeForCollection(node);
        }

        #endregion

        #region OperationAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки OperationASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(OperationASTNode node)
        {
            return node.Operation.GetASTNodeType();
        }

        #endregion

        #region LogicAndExpressionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки LogicAndExpressionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(LogicAndExpressionASTNode node)
        {
            // The result is Bool only if every argument is Bool or Null, so a Null argument does
            // not block Bool. Any Int, String or Void argument gives Void. All returns true for an
            // empty argument list, so no arguments gives Bool.
            if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool 
                                                 || x.GetASTNodeType() == ASTNodeType.Null))
            {
                return ASTNodeType.Bool;
            }

            return ASTNodeType.Void;
        }

        #endregion

        #region LogicOrExpressionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки LogicOrExpressionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(LogicOrExpressionASTNode node)
        {
            // Same rule as And: every argument must be Bool or Null, and an empty list gives Bool.
            if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool 
                                                 || x.GetASTNodeType() == ASTNodeType.Null))
            {
                return ASTNodeType.Bool;
            }

            return ASTNodeType.Void;
        }

        #endregion

        #region EmbeddedIfAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки EmbeddedIfASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(EmbeddedIfASTNode node)
        {
            // Uses the same Bool-or-Null rule as And and Or, so one non-Bool argument makes the
            // whole node Void.
            if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool 
                                                 || x.GetASTNodeType() == ASTNodeType.Null))
            {
                return ASTNodeType.Bool;
            }

            return ASTNodeType.Void;
        }

        #endregion

        #region NotIfAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки NotIfASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(NotIfASTNode node)
        {
            // Unlike And and Or, the operand is not inspected; the result is Bool whatever the
            // expression below it is.
            return ASTNodeType.Bool;
        }

        #endregion

        #region AggregationFunctionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки AggregationFunctionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(AggregationFunctionASTNode node)
        {
            return node.Statement.GetASTNodeType();
        }

        #endregion

        #region IfFuncCompareAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки IfFuncASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(IfFuncASTNode node)
        {
            return GetTypeForIfFunc(node);
        }

        /// <summary>
        /// Получение типа ASTNode для обработки IfResultASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(IfResultASTNode node)
        {
            return node.Operation.GetASTNodeType();
        }

        /// <summary>
        /// Получение типа ASTNode для обработки IfConditionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(IfConditionASTNode node)
        {
            return node.Operation.GetASTNodeType();
        }

        #endregion

        #region UnaryNegativeOperatorAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки UnaryNegativeOperatorAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(UnaryNegativeOperatorAstNode node)
        {
            // Negation passes the operand's type through unchanged and does not check it, so -2
            // gives Int and -1.5 gives Double.
            return node.Expression.GetASTNodeType();
        }

        #endregion

        #region MathOperationExpressionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки MathOperationExpressionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(MathOperationExpressionASTNode node)
        {
            // Both operand types are computed once here, and every rule below tests only these two
            // values.
            var nodes = new List<ASTNodeType>() {node.LeftAstNode.GetASTNodeType(), node.RightAstNode.GetASTNodeType()};

            switch (node.MathOperation)
            {
                // Division of any two numeric operands gives Double, even when both are Int, so 6
                // / 3 gives Double. This holds because an Int quotient can be fractional.
                case "/":
                {
                    if (nodes.TrueForAll(a => a == ASTNodeType.Int || a == ASTNodeType.Double))
                    {
                        return ASTNodeType.Double;
                    }

                    // Non-numeric operands leave the switch. For "/" and "*" only the fallback at
                    // the end applies, because the date rules below cover only "+" and "-".
                    break;
                }
                case "*":
                {
                    // Int only when both sides are Int; one Double widens the result, so 2 * 1.5
                    // gives Double.
                    if (nodes.TrueForAll(a => a == ASTNodeType.Int))
                    {
                        return ASTNodeType.Int;
                    }

                    if (nodes.TrueForAll(a => a == ASTNodeType.Int || a == ASTNodeType.Double))
                    {
                        return ASTNodeType.Double;
                    }

                    break;
                }
                case "+":
                {
                    // Numeric addition follows the same widening as multiplication: 1 + 2 gives
                    // Int and 1 + 2.5 gives Double.
                    if (nodes.TrueForAll(a => a == ASTNodeType.Int))
                    {
                        return ASTNodeType.Int;
                    }

                    if (nodes.TrueForAll(a => a == ASTNodeType.Int || a == ASTNodeType.Double))
                    {
                        return ASTNodeType.Double;
                    }

                    break;
                }
                case "-":
                {
                    // Numeric subtraction widens the same way; date operands fall through to the
                    // date rules below.
                    if (nodes.TrueForAll(a => a == ASTNodeType.Int))
                    {
                        return ASTNodeType.Int;
                    }

                    if (nodes.TrueForAll(a => a == ASTNodeType.Int || a == ASTNodeType.Double))
                    {
                        return ASTNodeType.Double;
                    }

                    break;
                }
            }

            // Only addition and subtraction have date and interval rules. Their order below
            // matters, because the first rule that matches returns.
            if (node.MathOperation is "+" or "-")
            {
                // если нужны операции над датой
                // проверка на наличие даты в выражении и наличия выражения типа Interval
                if (nodes.TrueForAll(a => a == ASTNodeType.String || a == ASTNodeType.DateTime || a == ASTNodeType.Date || a == ASTNodeType.Time)
                    && ASTNodeTreeHelper.IsChildType(node, typeof(IntervalExpressionAstNode), true)
                    && ASTNodeTreeHelper.IsChildType(node, typeof(DateExpressionAstNode), true))
                {
                    // Any DateTime operand makes the result DateTime, so DateTime + Date gives
                    // DateTime and Date + Date gives Date.
                    if (nodes.Exists(a => a == ASTNodeType.DateTime))
                    {
                        return ASTNodeType.DateTime;
                    }

                    return ASTNodeType.Date;
                }

                // операция с выражением
                if (nodes.TrueForAll(a => a is not (ASTNodeType.Bool or ASTNodeType.Null or ASTNodeType.Void))
                    && ASTNodeTreeHelper.IsParentType<DateExpressionAstNode>(node))
                {
                    if (nodes.Exists(a => a == ASTNodeType.DateTime))
                    {
                        return ASTNodeType.DateTime;
                    }

                    return ASTNodeType.Date;
                }

                // если все значения являются датой или временем
                if (nodes.TrueForAll(a => a == ASTNodeType.DateTime || a == ASTNodeType.Date || a == ASTNodeType.Time)
                    && ASTNodeTreeHelper.IsChildType(node, typeof(IntervalExpressionAstNode), true))
                {
                    return ASTNodeType.DateTime;
                }
                // Subtracting two date or time values with no interval below gives Int, so Date -
                // Date gives Int. Date + Date without an interval gets no date rule and ends as
                // Null below.
                if (node.MathOperation == "-"
                    && nodes.TrueForAll(a => a == ASTNodeType.DateTime || a == ASTNodeType.Date || a == ASTNodeType.Time))
                {
                    return ASTNodeType.Int;
                }
            }

            // The fallback returns Void when every operand is Void, Int or Double, and Null
            // otherwise. Int + Void gives Void, an operator other than the four handled ones on
            // Int and Int gives Void, and Bool + Int or String * Int gives Null.
            return nodes.TrueForAll(a =>
                a is ASTNodeType.Void or ASTNodeType.Int or ASTNodeType.Double) ? ASTNodeType.Void : ASTNodeType.Null;
        }

        #endregion

        #region GetSelectedCountExpressionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки GetSelectedCountExpressionAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(GetSelectedCountExpressionAstNode node)
        {
            // The selected count is always Int, so it combines with another Int under "+", "-" and
            // "*" to give Int.
            return ASTNodeType.Int;
        }

        #endregion

        #region GetFieldSelectionResultExpressionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки GetFieldSelectionResultExpressionAstNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(GetFieldSelectionExpressionAstNode node)
        {
            return ASTNodeType.String;
        }

        #endregion

        #region NowExpressionAstNode

        /// <summary>
        /// Получение типа ASTNode для обработки NowExpressionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        public virtual ASTNodeType GetASTNodeType(NowExpressionAstNode node)
        {
            // Now is DateTime, not Date. In "+" and "-" date rules, any DateTime operand makes the
            // result DateTime, so Now plus an interval stays DateTime.
            return ASTNodeType.DateTime;
        }

        #endregion

        /// <summary>
        /// Получение типа для коллекции типа ICollectionASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        private ASTNodeType GetTypeForCollection(ICollectionASTNode node)
        {
            // Each child is typed first, then the first rule that matches any child decides:
            // Double, then Int, then String. Other child types count only by being absent, so
            // {Int, Date} gives Int, {Bool, Null} gives Void, and an empty collection gives Void.
            var nodeTypes = new List<ASTNodeType>();

            foreach (IASTNode child in node.Children)
            {
                nodeTypes.Add(child.GetASTNodeType());
            }

            if (nodeTypes.Exists(a => a == ASTNodeType.Double))
            {
                return ASTNodeType.Double;
            }

            if (nodeTypes.Exists(a => a == ASTNodeType.Int))
            {
                return ASTNodeType.Int;
            }

            return nodeTypes.Exists(a => a == ASTNodeType.String) ? ASTNodeType.String : ASTNodeType.Void;
        }

        /// <summary>
        /// Получение типа для обработки IfFuncASTNode
        /// </summary>
        /// <param name="node">Узел затронутый в обработке</param>
        /// <returns></returns>
        private ASTNodeType GetTypeForIfFunc(IfFuncASTNode node)
        {
            // The result takes the highest-ranked type found in either branch, in the order
            // String, DateTime, Date, Double, Int, Bool, Null. A String in one branch and an Int
            // in the other gives String.
            var nodes = new List<ASTNodeType>() {node.IfThen.GetASTNodeType()};

            // A missing else branch counts as Null. An if with an Int then-branch and no else
            // gives Int, but a Void then-branch with no else gives Null rather than Void.
            if (node.IfElse is not null)
            {
                nodes.Add(node.IfElse.GetASTNodeType());
            }
            else
            {
                nodes.Add(ASTNodeType.Null);
            }

            if (nodes.Exists(a => a == ASTNodeType.String))
            {
                return ASTNodeType.String;
            }

            if (nodes.Exists(a => a == ASTNodeType.DateTime))
            {
                return ASTNodeType.DateTime;
            }

            if (nodes.Exists(a => a == ASTNodeType.Date))
            {
                return ASTNodeType.Date;
            }

            if (nodes.Exists(a => a == ASTNodeType.Double))
            {
                return ASTNodeType.Double;
            }

            if (nodes.Exists(a => a == ASTNodeType.Int))
            {
                return ASTNodeType.Int;
            }

            if (nodes.Exists(a => a == ASTNodeType.Bool))
            {
                return ASTNodeType.Bool;
            }

            if (nodes.Exists(a => a == ASTNodeType.Null))
            {
                return ASTNodeType.Null;
            }

            return nodes.Exists(a => a == ASTNodeType.String) ? ASTNodeType.String : ASTNodeType.Void;
        }
    }
}
