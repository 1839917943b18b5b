/*
 * Represents a binary ampersand expression with a left and a right operand, and the constructor
 * registers both as children. Traversal visits this node first, then the left operand, then the
 * right one, and equality compares the two operands pairwise.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

public sealed class AmpersandOperationASTNode : ExpressionASTNode
{
    public AmpersandOperationASTNode(IASTNode? leftAstNode, IASTNode? rightAstNode, int startPositionSymbol) : base(
        expressionType: ExpressionASTNodeEnum.Ampersand,
        startPositionSymbol: startPositionSymbol
    )
    {
        LeftAstNode = leftAstNode;
        AddChild(LeftAstNode);

        RightAstNode = rightAstNode;
        AddChild(RightAstNode);
    }

    public IASTNode? LeftAstNode { get; set; }

    public IASTNode? RightAstNode { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        LeftAstNode.Access(visitor);
        RightAstNode.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not AmpersandOperationASTNode ampersandOperationAstNode)
            return 0;

        // Multiplying the two results works as a logical AND when each side returns 1 or 0. For
        // example, 1*1 gives 1 and 1*0 gives 0.
        return LeftAstNode.CompareTo(ampersandOperationAstNode.LeftAstNode) *
               RightAstNode.CompareTo(ampersandOperationAstNode.RightAstNode);
    }
}
