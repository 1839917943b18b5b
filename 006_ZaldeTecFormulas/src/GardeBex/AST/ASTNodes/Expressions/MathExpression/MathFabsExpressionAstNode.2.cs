/*
 * Absolute-value node around a single operand, added as its only child. It reports its node type
 * as MathVariable, while the other math nodes here report MathFunction. It visits itself before
 * the operand.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;

public sealed class MathFabsExpressionAstNode : ExpressionASTNode
{
    public MathFabsExpressionAstNode(IASTNode value, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.FabsFunction, startPositionSymbol)
    {
        Value = value;
        AddChild(Value);

    }

    public IASTNode Value { get; set; }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.MathVariable;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Value.Access(visitor);
    }

    /// <summary>
    /// Returns 1 only for another Fabs node with the same child count whose operand compares as 1.
    /// Anything else gives 0.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is MathFabsExpressionAstNode math)
        {
            if (math.Children.Count != Children.Count)
                return 0;

            if (Value.CompareTo(math.Value) == 1)
                return 1;
        }

        return 0;
    }
}
