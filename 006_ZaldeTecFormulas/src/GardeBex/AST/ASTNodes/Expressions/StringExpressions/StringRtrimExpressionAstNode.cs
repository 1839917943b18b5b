/*
 * Represents a right-trim call on a single text operand. The node is visited before its text, and
 * its type is String.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions
{
    public sealed class StringRtrimExpressionAstNode : ExpressionASTNode, IStringFunctionAstNode
    {
        public StringRtrimExpressionAstNode(IASTNode text, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.RtrimOperation, startPositionSymbol)
        {
            Text = text;
            Text.SetParent(this);
            AddChild(Text);
        }

        public IASTNode Text { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.String;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Text.Access(visitor);
        }

        public override int CompareTo(IASTNode? other)
        {
            // Yields 1 when other is a right-trim node whose text compares as 1. Null or another
            // node type yields 0.
            return other is StringRtrimExpressionAstNode stringRtrimExpressionAstNode &&
                Text.CompareTo(stringRtrimExpressionAstNode.Text) == 1
                    ? 1
                    : 0;
        }
    }
}
