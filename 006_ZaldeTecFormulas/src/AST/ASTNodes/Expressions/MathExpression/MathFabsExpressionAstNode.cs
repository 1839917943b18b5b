/*
 * Absolute-value node over a single operand, which is registered as its child.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.MathExpression;

public sealed class MathFabsExpressionAstNode : ExpressionASTNode
{
    public MathFabsExpressionAstNode(IASTNode value, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.FabsFunction, startPositionSymbol)
    {
        Value = value;
        AddChild(Value);
    }

    public IASTNode Value { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        // Typed as Money whatever the operand type is, whereas the ceil, floor, round and mod
        // nodes report Numeric.
        return ASTNodeType.Money;
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // The operand is visited straight after this node, with no null check.
        Value.Access(visitor);
    }

    public override int CompareTo(IASTNode other)
    {
        var other1 = other as MathFabsExpressionAstNode;
        if (other1 is not null)
        {
            // A differing child count gives 0 before the operand is compared.
            if (other1.Children.Count != Children.Count) return 0;
            // Otherwise the result follows the operand comparison alone.
            return Value.CompareTo(other1.Value) == 1 ? 1 : 0;
        }

        return 0;
    }
}
