/*
 * Represents a modulo call with a left and a right operand, both required. They are added as
 * children in that order and visited after the node itself.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression
{
    public sealed class MathModExpressionAstNode : ExpressionASTNode, IMathFunctionAstNode
    {
        public MathModExpressionAstNode(IASTNode leftAstNode, IASTNode rightAstNode, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.ModFunction, startPositionSymbol)
        {
            LeftAstNode = leftAstNode;
            AddChild(LeftAstNode);
            RightAstNode = rightAstNode;
            AddChild(RightAstNode);
        }

        public IASTNode LeftAstNode { get; set; }

        public IASTNode RightAstNode { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.Floating;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            LeftAstNode.Access(visitor);
            RightAstNode.Access(visitor);
        }

        /// <summary>
        /// No child-count check is made here. The result is 1 only when other is a mod node whose
        /// left operand matches this left operand and whose right operand matches this right
        /// operand, each comparing as 1. Otherwise, including for null, the result is 0.
        /// </summary>
        public override int CompareTo(IASTNode? other)
        {
            if (other is MathModExpressionAstNode mathModExpressionAstNode)
            {
                return LeftAstNode.CompareTo(mathModExpressionAstNode.LeftAstNode) == 1 &&
                    RightAstNode.CompareTo(mathModExpressionAstNode.RightAstNode) == 1
                    ? 1
                    : 0;         
            }
            return 0;
        }
    }
}
