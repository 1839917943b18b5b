/*
 * Works out the result type (ASTNodeType) of each kind of formula tree node, one overload per node
 * class. Leaf nodes such as numbers, strings and entities get a fixed type or one read from their
 * own value. Wrapper and composite nodes get theirs by calling GetASTNodeType on their child
 * nodes, so the type is worked out recursively down the tree on each call, and this class stores
 * no results. A tree shares one visitor, which ASTNode.SetTypeVisitor pushes from the root to
 * every node, so a subclass overriding the virtual overloads changes typing for the whole tree.
 */
namespace ZaldeTec.Formulas.AST.BaseASTNode;

using global::ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;

public class ASTNodeTypeVisitor : IASTNodeTypeVisitor
{
    public virtual ASTNodeType GetASTNodeType(SimpleEntityASTNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(SetEntityASTNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(DistinctEntityASTNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(NumberASTNode node)
    {
        // A value with a non-zero fractional part is Double, otherwise Int. For example, 2.5 minus
        // Truncate(2.5) = 2 leaves 0.5, giving Double, while 3.0 leaves 0, giving Int even though
        // the literal had a decimal point.
        return node.Value - Math.Truncate(node.Value) != 0d ? ASTNodeType.Double : ASTNodeType.Int;
    }

    public virtual ASTNodeType GetASTNodeType(StringASTNode node)
    {
        return ASTNodeType.String;
    }
    
    public virtual ASTNodeType GetASTNodeType(CompareDateTimeValueAstNode node)
    {
        return ASTNodeType.Object;
    }
    
    public virtual ASTNodeType GetASTNodeType(CompareIntValueAstNode node)
    {
        return ASTNodeType.Object;
    }
    
    public virtual ASTNodeType GetASTNodeType(CompareDoubleValueAstNode node)
    {
        return ASTNodeType.Object;
    }
    
    public virtual ASTNodeType GetASTNodeType(CompareVariableValueAstNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(CompareUnknownValueAstNode node)
    {
        return ASTNodeType.Object;
    }
    
    public virtual ASTNodeType GetASTNodeType(CompareOperatorAstNode node)
    {
        return ASTNodeType.Object;
    }
    
    public ASTNodeType GetASTNodeType(MathOperationPrimitiveASTNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(AmpersandOperationASTNode node)
    {
        return ASTNodeType.String;
    }

    public virtual ASTNodeType GetASTNodeType(AggregateStatementWithFuncASTNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(AggregateStatementWithOperationsASTNode node)
    {
        // Pass-through: the aggregate takes the type of its Operations child. Several overloads
        // below (embedded, operation, if result and condition, unary minus, aggregation function)
        // follow the same pattern.
        return node.Operations.GetASTNodeType();
    }

    public virtual ASTNodeType GetASTNodeType(EmbeddedStatementASTNode node)
    {
        return node.EmbeddedStatement.GetASTNodeType();

    }

    public virtual ASTNodeType GetASTNodeType(FilterASTNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(FilterValuesAstNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(TotalASTNode node)
    {
        return ASTNodeType.Object;
    }
    
    public virtual ASTNodeType GetASTNodeType(VariableExpressionASTNode node)
    {
        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(AggregateStatementWithAggrGardeBexAstNode node)
    {
        return node.AggrGardeBexEntity.GetASTNodeType();
    }

    public virtual ASTNodeType GetASTNodeType(AggrGardeBexStatementASTNode node)
    {
        return node.EmbeddedFunction.GetASTNodeType();
    }

    public ASTNodeType GetASTNodeType(ConstantsStatementASTNode node)
    {
        // Null has no type of its own, so it is Unknown. That lets it sit beside Bool values in
        // the logic checks below. Any enum value not listed throws ArgumentOutOfRangeException.
        return node.TypeConstants switch
        {
            ConstantsStatementASTNode.TypeConstantsASTNode.Null => ASTNodeType.Unknown,
            ConstantsStatementASTNode.TypeConstantsASTNode.True => ASTNodeType.Bool,
            ConstantsStatementASTNode.TypeConstantsASTNode.False => ASTNodeType.Bool,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    public virtual ASTNodeType GetASTNodeType(BoolFunctionASTNode node)
    {
        return ASTNodeType.Bool;
    }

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

    public virtual ASTNodeType GetASTNodeType(LogicAndExpressionASTNode node)
    {
        // Bool only if every argument is Bool or Unknown. A single Int or String argument makes
        // the whole expression Object. An empty argument list also gives Bool, since All is true
        // on an empty sequence.
        if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool || x.GetASTNodeType() == ASTNodeType.Unknown)) 
        {
            return ASTNodeType.Bool;
        }

        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(LogicOrExpressionASTNode node)
    {
        if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool || x.GetASTNodeType() == ASTNodeType.Unknown)) 
        {
            return ASTNodeType.Bool;
        }

        return ASTNodeType.Object;
    }

    public virtual ASTNodeType GetASTNodeType(EmbeddedIfASTNode node)
    {
        // Uses the same rule as And/Or, applied to the Arguments children rather than to the
        // then/else branches used for IfFuncASTNode.
        if (node.Arguments.Children.All(x => x.GetASTNodeType() == ASTNodeType.Bool || x.GetASTNodeType() == ASTNodeType.Unknown)) 
        {
            return ASTNodeType.Bool;
        }

        return ASTNodeType.Object;
    }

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

    public virtual ASTNodeType GetASTNodeType(UnaryNegativeOperatorAstNode node)
    {
        return node.Expression.GetASTNodeType();
    }

    public virtual ASTNodeType GetASTNodeType(MathOperationExpressionASTNode node)
    {
        // Both operand types are computed once and reused by every check in the switch.
        var types = new List<ASTNodeType>(2) {node.LeftAstNode.GetASTNodeType(), node.RightAstNode.GetASTNodeType()};
        switch (node.MathOperation)
        {
            // Division of two numeric operands is always Double, even Int / Int. For example, 7 /
            // 2 is typed Double, not Int.
            case "/":
                if (types.All(a => a == ASTNodeType.Int || a == ASTNodeType.Double))
                {
                    return ASTNodeType.Double;
                }
                break;
            // For *, + and -, two Int operands stay Int, and any Double among numeric operands
            // widens the result to Double. For example, Int * Double gives Double.
            case "*":
                if (types.All(a => a == ASTNodeType.Int))
                {
                    return ASTNodeType.Int;
                }

                if (types.All(a => a == ASTNodeType.Int || a == ASTNodeType.Double))
                {
                    return ASTNodeType.Double;
                }

                break;
            case "+":
                if (types.All(a => a == ASTNodeType.Int))
                {
                    return ASTNodeType.Int;
                }

                if (types.All(a => a == ASTNodeType.Int || a == ASTNodeType.Double))
                {
                    return ASTNodeType.Double;
                }

                break;
            case "-":
                if (types.All(a => a == ASTNodeType.Int))
                {
                    return ASTNodeType.Int;
                }

                if (types.All(a => a == ASTNodeType.Int || a == ASTNodeType.Double))
                {
                    return ASTNodeType.Double;
                }

                break;
        }

        // Reached for any other operator string, or when an operand is not Int or Double. If all
        // operands are Object, Int or Double the result is Object, for example Int + Object gives
        // Object. A String, Bool or Unknown operand gives Unknown, for example String - Int gives
        // Unknown.
        return types.All(a => a is ASTNodeType.Object or ASTNodeType.Int or ASTNodeType.Double) ? ASTNodeType.Object : ASTNodeType.Unknown;
    }

    public virtual ASTNodeType GetASTNodeType(GetSelectedCountExpressionAstNode node)
    {
        return ASTNodeType.Int;
    }

    public virtual ASTNodeType GetASTNodeType(GetFieldSelectionExpressionAstNode node)
    {
        return ASTNodeType.String;
    }

    /// <summary>
    /// Получить тип для коллекций.
    /// </summary>
    /// <param name="node">Узел дерева.</param>
    /// <returns>Тип коллекции.</returns>
    private ASTNodeType GetTypeForCollection(ICollectionASTNode node)
    {
        // Each child's type is computed recursively before the precedence checks are applied.
        var listTypes = new List<ASTNodeType>();
        foreach (var child in node.Children)
        {
            listTypes.Add(child.GetASTNodeType());
        }

        // Precedence is Double, then Int, then String, then Object. A numeric child wins over a
        // string child: for example, children [Int, String] give Int. Children [String, Bool] give
        // String. An empty collection or one with only Bool or Object children gives Object.
        if (listTypes.Any(a => a == ASTNodeType.Double))
        {
            return ASTNodeType.Double;
        }

        if (listTypes.Any(a => a == ASTNodeType.Int))
        {
            return ASTNodeType.Int;
        }

        if (!listTypes.Any(a => a == ASTNodeType.String))
        {
            return ASTNodeType.Object;
        }

        return ASTNodeType.String;
    }

    /// <summary>
    /// Получить тип для выражения <see cref="IfFuncASTNode"/>.
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    private ASTNodeType GetTypeForIfFunc(IfFuncASTNode node)
    {
        // Both branches are gathered into one list so the precedence checks below apply to them
        // together.
        var types = new List<ASTNodeType> { node.IfThen.GetASTNodeType() };
        if (node.IfElse != null)
        {
            types.Add(node.IfElse.GetASTNodeType());
        }
        else
        {
            // A missing else branch counts as Unknown. For example, then = Object with no else
            // gives [Object, Unknown], which resolves to Unknown, while then = Int with no else
            // resolves to Int.
            types.Add(ASTNodeType.Unknown);
        }
        

        // Checks run in a fixed order: String, Date, DateTime, Double, Int, Bool, Unknown. The
        // first type found in either branch wins. For example, then = Bool and else = Double gives
        // Double.
        if (types.Any(a => a == ASTNodeType.String))
        {
            return ASTNodeType.String;
        }

        if (types.Any(a => a == ASTNodeType.Date))
        {
            return ASTNodeType.Date;
        }

        if (types.Any(a => a == ASTNodeType.DateTime))
        {
            return ASTNodeType.DateTime;
        }

        if (types.Any(a => a == ASTNodeType.Double))
        {
            return ASTNodeType.Double;
        }

        if (types.Any(a => a == ASTNodeType.Int))
        {
            return ASTNodeType.Int;
        }

        if (types.Any(a => a == ASTNodeType.Bool))
        {
            return ASTNodeType.Bool;
        }

        if (types.Any(a => a == ASTNodeType.Unknown))
        {
            return ASTNodeType.Unknown;
        }

        // At this point no String is present, because the first check would already have returned.
        // So the branches can only be Object or other types not listed above, and the result is
        // Object.
        if (!types.Any(a => a == ASTNodeType.String))
        {
            return ASTNodeType.Object;
        }

        return ASTNodeType.String;
    }
}
