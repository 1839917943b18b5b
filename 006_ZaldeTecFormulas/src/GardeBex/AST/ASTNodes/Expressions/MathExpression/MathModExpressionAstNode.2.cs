/*
 * Modulo node with a left and a right operand, both added as children in that order. Visiting goes
 * through the node, then left, then right.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;

public sealed class MathModExpressionAstNode : ExpressionASTNode
{
    public MathModExpressionAstNode(IASTNode leftAstNode, IASTNode rightAstNode, int startPositionSymbol) : base(ExpressionASTNodeEnum.ModFunction, startPositionSymbol)
    {
        LeftAstNode = leftAstNode;
        AddChild(LeftAstNode);
        RightAstNode = rightAstNode;
        AddChild(RightAstNode);
    }

    public IASTNode LeftAstNode { get; set; }
    public IASTNode RightAstNode { get; set; }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.MathFunction;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        LeftAstNode.Access(visitor);
        RightAstNode.Access(visitor);
    }

    /// <summary>
    /// Unlike the other math nodes here, this has no child-count check. It matches only another Mod
    /// node whose left and right each compare as 1, so a mod b and b mod a match only when a and b
    /// themselves match.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is MathModExpressionAstNode math
            && LeftAstNode.CompareTo(math.LeftAstNode) == 1
            && RightAstNode.CompareTo(math.RightAstNode) == 1
            )
            return 1;
        return 0;
    }
}
