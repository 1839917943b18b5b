/*
 * Works out the static result type of each kind of formula syntax node, with one GetASTNodeType
 * overload per node class. Leaves with a fixed meaning return a constant. Wrapper nodes return
 * whatever their single child reports through its own GetASTNodeType. Collections, if-functions,
 * logic nodes and math expressions ask every child for its type and merge the results with their
 * own rules. Most overloads are virtual so a subclass can change one rule and keep the rest; the
 * MathOperationPrimitiveASTNode and ConstantsStatementASTNode overloads are not virtual and cannot
 * be overridden.
 */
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

namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

public class ASTNodeTypeVisitor : IASTNodeTypeVisitor
{
    /// <summary>
    /// Entity, compare, filter, total, variable and aggregate-with-function nodes give no type
    /// here, so they all report Undefined.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(SimpleEntityASTNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(SetEntityASTNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(DistinctEntityASTNode node)
    {
        return ASTNodeType.Undefined;
    }

    /// <summary>
    /// Whole values count as Int, anything with a fractional part as Double.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(NumberASTNode node)
    {
        // Examples: 3.0 - 3 = 0 gives Int, 2.5 - 2 = 0.5 gives Double, and -1.5 - (-1) = -0.5
        // gives Double.
        return node.Value - Math.Truncate(node.Value) == 0 ? ASTNodeType.Int : ASTNodeType.Double;
    }

    public virtual ASTNodeType GetASTNodeType(StringASTNode node)
    {
        return ASTNodeType.Text;
    }

    public virtual ASTNodeType GetASTNodeType(CompareDateTimeValueAstNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(CompareIntValueAstNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(CompareVariableValueAstNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(CompareUnknownValueAstNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(CompareOperatorAstNode node)
    {
        return ASTNodeType.Undefined;
    }

    public ASTNodeType GetASTNodeType(MathOperationPrimitiveASTNode node)
    {
        return ASTNodeType.Undefined;
    }

    /// <summary>
    /// Ampersand concatenation is Text whatever its operands report.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(AmpersandOperationASTNode node)
    {
        return ASTNodeType.Text;
    }

    public virtual ASTNodeType GetASTNodeType(AggregateStatementWithFuncASTNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(AggregateStatementWithOperationsASTNode node)
    {
        return node.Operations.GetASTNodeType();
    }

    public virtual ASTNodeType GetASTNodeType(EmbeddedStatementASTNode node)
    {
        return node.EmbeddedStatement.GetASTNodeType();
    }

    public virtual ASTNodeType GetASTNodeType(FilterASTNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(FilterValuesAstNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(TotalASTNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(VariableExpressionASTNode node)
    {
        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(AggregateStatementWithAggrGardeBexAstNode node)
    {
        return node.AggrGardeBexEntity.GetASTNodeType();
    }

    public virtual ASTNodeType GetASTNodeType(AggrGardeBexStatementASTNode node)
    {
        return node.EmbeddedFunction.GetASTNodeType();
    }

    /// <summary>
    /// Only the three known constants map to a type, and any other enum value throws
    /// ArgumentOutOfRangeException. Null maps to Null, while True and False both map to Bool.
    /// </summary>
    public ASTNodeType GetASTNodeType(ConstantsStatementASTNode node)
    {
        return node.TypeConstants switch
        {
            ConstantsStatementASTNode.TypeConstantsASTNode.Null => ASTNodeType.Null,
            ConstantsStatementASTNode.TypeConstantsASTNode.True => ASTNodeType.Bool,
            ConstantsStatementASTNode.TypeConstantsASTNode.False => ASTNodeType.Bool,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    public virtual ASTNodeType GetASTNodeType(BoolFunctionASTNode node)
    {
        return ASTNodeType.Bool;
    }

    /// <summary>
    /// All collection kinds share the GetTypeForCollection merge below.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(OperationsASTNode node)
    {
        return GetTypeForCollection(node);
    }

    public virtual ASTNodeType GetASTNodeType(AggregateStatementsASTNode node)
    {
        return GetTypeForCollection(node);
    }

    public virtual ASTNodeType GetASTNodeType(ComplexCompareASTNode node)
    {
        return GetTypeForCollection(node);
    }

    public virtual ASTNodeType GetASTNodeType(EntitiesASTNode node)
    {
        return GetTypeForCollection(node);
    }

    public virtual ASTNodeType GetASTNodeType(ValuesASTNode node)
    {
        return GetTypeForCollection(node);
    }

    public virtual ASTNodeType GetASTNodeType(ArgumentsASTNode node)
    {
        return GetTypeForCollection(node);
    }

    public virtual ASTNodeType GetASTNodeType(OperationASTNode node)
    {
        return node.Operation.GetASTNodeType();
    }

    /// <summary>
    /// Null operands are tolerated, so true AND null still counts as Bool. Any other child type
    /// makes the whole expression Undefined. An empty argument list satisfies All, so it gives
    /// Bool.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(LogicAndExpressionASTNode node)
    {
        if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool || x.GetASTNodeType() == ASTNodeType.Null))
            return ASTNodeType.Bool;

        return ASTNodeType.Undefined;
    }

    public virtual ASTNodeType GetASTNodeType(LogicOrExpressionASTNode node)
    {
        if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool || x.GetASTNodeType() == ASTNodeType.Null))
            return ASTNodeType.Bool;

        return ASTNodeType.Undefined;
    }

    /// <summary>
    /// Uses the same Bool-or-Null rule as the AND and OR nodes.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(EmbeddedIfASTNode node)
    {
        if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool || x.GetASTNodeType() == ASTNodeType.Null))
            return ASTNodeType.Bool;

        return ASTNodeType.Undefined;
    }

    /// <summary>
    /// NOT is Bool without checking its argument, unlike AND and OR.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(NotIfASTNode node)
    {
        return ASTNodeType.Bool;
    }

    public virtual ASTNodeType GetASTNodeType(AggregationFunctionASTNode node)
    {
        return node.Statement.GetASTNodeType();
    }

    public virtual ASTNodeType GetASTNodeType(IfFuncASTNode node)
    {
        return GetTypeForIfFunc(node);
    }

    public virtual ASTNodeType GetASTNodeType(IfResultASTNode node)
    {
        return node.Operation.GetASTNodeType();
    }

    public virtual ASTNodeType GetASTNodeType(IfConditionASTNode node)
    {
        return node.Operation.GetASTNodeType();
    }

    /// <summary>
    /// Negation keeps the operand's type, so -(2) is Int and -(2.5) is Double.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(UnaryNegativeOperatorAstNode node)
    {
        return node.Expression.GetASTNodeType();
    }

    /// <summary>
    /// Collects the left type and then the right type, and tries the rule for the operator. When no
    /// rule returns, control falls through to the final return.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(MathOperationExpressionASTNode node)
    {
        List<ASTNodeType> types =
        [
            node.LeftAstNode.GetASTNodeType(),
            node.RightAstNode.GetASTNodeType()
        ];

        switch (node.MathOperation)
        {
            // Division always widens: 6 / 3 with Int and Int still gives Double.
            case "/":
                {
                    if (types.All(a => (a == ASTNodeType.Int) || (a == ASTNodeType.Double)))
                        return ASTNodeType.Double;

                    break;
                }
            case "*":
                {
                    // Two Ints stay Int, but one Double among them makes the result Double.
                    if (types.All(a => (a == ASTNodeType.Int)))
                        return ASTNodeType.Int;

                    if (types.All(a => (a == ASTNodeType.Int) || (a == ASTNodeType.Double)))
                        return ASTNodeType.Double;

                    break;
                }
            case "+":
                {
                    // The numeric checks come first. Int + Int gives Int, and Int + Double gives
                    // Double.
                    if (types.All(a => (a == ASTNodeType.Int)))
                        return ASTNodeType.Int;

                    if (types.All(a => (a == ASTNodeType.Int) || (a == ASTNodeType.Double)))
                        return ASTNodeType.Double;

                    // Any mix of DateTime, Date and Time gives DateTime.
                    if (types.All(a => a is ASTNodeType.DateTime or ASTNodeType.Date or ASTNodeType.Time))
                        return ASTNodeType.DateTime;

                    // Text operands are accepted only when ASTNodeTreeHelper reports a
                    // DateExpressionAstNode for this node, either through IsParentType or through
                    // IsChildType called with true. In that case Text + Date, and even Text +
                    // Text, give DateTime. Time is not accepted in these two branches.
                    if (ASTNodeTreeHelper.IsParentType<DateExpressionAstNode>(node)
                        && types.TrueForAll(a => a is ASTNodeType.Text or ASTNodeType.DateTime or ASTNodeType.Date))
                        return ASTNodeType.DateTime;

                    if (ASTNodeTreeHelper.IsChildType(node, typeof(DateExpressionAstNode), true)
                        && types.TrueForAll(a => a is ASTNodeType.Text or ASTNodeType.DateTime or ASTNodeType.Date))
                        return ASTNodeType.DateTime;

                    break;
                }
            case "-":
                {
                    // Subtraction follows the same rules as addition, including the date and Text
                    // cases.
                    if (types.All(a => (a == ASTNodeType.Int)))
                        return ASTNodeType.Int;

                    if (types.All(a => (a == ASTNodeType.Int) || (a == ASTNodeType.Double)))
                        return ASTNodeType.Double;

                    if (types.All(a => a is ASTNodeType.DateTime or ASTNodeType.Date or ASTNodeType.Time))
                        return ASTNodeType.DateTime;

                    if (ASTNodeTreeHelper.IsParentType<DateExpressionAstNode>(node)
                        && types.TrueForAll(a => a is ASTNodeType.Text or ASTNodeType.DateTime or ASTNodeType.Date))
                        return ASTNodeType.DateTime;

                    if (ASTNodeTreeHelper.IsChildType(node, typeof(DateExpressionAstNode), true)
                        && types.TrueForAll(a => a is ASTNodeType.Text or ASTNodeType.DateTime or ASTNodeType.Date))
                        return ASTNodeType.DateTime;

                    break;
                }
            default:
                break;
        }

        // Reached when no operator rule returned, or when the operator is not one of the four
        // handled. If both sides are only Undefined, Int or Double, the result is Undefined, for
        // example with an unknown operator on Int and Int. Otherwise it is Null: Text + Int
        // reaches this line and gives Null, and Bool * Int also gives Null.
        return types.All(a => a is ASTNodeType.Undefined or ASTNodeType.Int or ASTNodeType.Double) ? ASTNodeType.Undefined : ASTNodeType.Null;
    }

    /// <summary>
    /// A selected count is always Int.
    /// </summary>
    public virtual ASTNodeType GetASTNodeType(GetSelectedCountExpressionAstNode node)
    {
        return ASTNodeType.Int;
    }

    public virtual ASTNodeType GetASTNodeType(GetFieldSelectionExpressionAstNode node)
    {
        return ASTNodeType.Text;
    }

    public virtual ASTNodeType GetASTNodeType(NowExpressionAstNode node)
    {
        return ASTNodeType.DateTime;
    }

    /// <summary>
    /// Priority is Double, then Int, then Text, and the result is Undefined when none of these
    /// appears. Children Int and Double give Double, Text and Int give Int, Bool and Bool give
    /// Undefined. An empty collection also gives Undefined.
    /// </summary>
    private ASTNodeType GetTypeForCollection(ICollectionASTNode node)
    {
        List<ASTNodeType> types = [];

        foreach (var item in node.Children)
            types.Add(item.GetASTNodeType());

        if (types.Any(a => a == ASTNodeType.Double))
            return ASTNodeType.Double;

        if (types.Any(a => a == ASTNodeType.Int))
            return ASTNodeType.Int;

        // The final return is reached only when at least one child reported Text.
        if (!types.Any(a => a == ASTNodeType.Text))
            return ASTNodeType.Undefined;

        return ASTNodeType.Text;
    }

    /// <summary>
    /// A missing else branch counts as Null, so "if then 5" is merged from Int and Null and gives
    /// Int.
    /// </summary>
    private ASTNodeType GetTypeForIfFunc(IfFuncASTNode node)
    {
        List<ASTNodeType> types =
        [
            node.IfThen.GetASTNodeType()
        ];

        if (node.IfElse != null)
            types.Add(node.IfElse.GetASTNodeType());
        else
            types.Add(ASTNodeType.Null);

        // The first type found in this order wins: Text, DateTime, Date, Double, Int, Bool, Null.
        // A Bool branch with no else gives Bool, and Date with Double gives Date.
        if (types.Any(a => a == ASTNodeType.Text))
            return ASTNodeType.Text;

        if (types.Any(a => a == ASTNodeType.DateTime))
            return ASTNodeType.DateTime;

        if (types.Any(a => a == ASTNodeType.Date))
            return ASTNodeType.Date;

        if (types.Any(a => a == ASTNodeType.Double))
            return ASTNodeType.Double;

        if (types.Any(a => a == ASTNodeType.Int))
            return ASTNodeType.Int;

        if (types.Any(a => a == ASTNodeType.Bool))
            return ASTNodeType.Bool;

        if (types.Any(a => a == ASTNodeType.Null))
            return ASTNodeType.Null;

        // Reached only when neither branch reported any of the listed types, for example both
        // Undefined, which gives Undefined.
        if (!types.Any(a => a == ASTNodeType.Text))
            return ASTNodeType.Undefined;

        return ASTNodeType.Text;
    }
}
