/*
 * Modulo node over a left and a right operand, which are registered as children in that order. It
 * always types as Numeric and matches another modulo node only when both operands match.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.MathExpression;

public sealed class MathModExpressionAstNode : ExpressionASTNode
{
    public MathModExpressionAstNode(IASTNode leftAstNode, IASTNode rightAstNode, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.ModFunction, startPositionSymbol)
    {
        LeftAstNode = leftAstNode;
        AddChild(LeftAstNode);
        RightAstNode = rightAstNode;
        // The right operand is registered after the left, so child order follows argument order.
        AddChild(RightAstNode);
    }

    public IASTNode LeftAstNode { get; set; }
    public IASTNode RightAstNode { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        return ASTNodeType.Numeric;
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // Operands are visited left then right, with no null checks.
        LeftAstNode.Access(visitor);
        RightAstNode.Access(visitor);
    }

    public override int CompareTo(IASTNode other)
    {
        var other1 = other as MathModExpressionAstNode;
        if (other1 is not null)
            return LeftAstNode.CompareTo(other1.LeftAstNode) == 1 && RightAstNode.CompareTo(other1.RightAstNode) == 1
                ? 1
                : 0;
        return 0;
    }
}
