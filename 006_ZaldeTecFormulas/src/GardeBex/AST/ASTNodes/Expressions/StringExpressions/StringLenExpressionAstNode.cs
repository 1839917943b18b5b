/*
 * Represents a length call on one text operand. The node sits among the string functions but
 * reports a Floating result.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions
{
    public sealed class StringLenExpressionAstNode : ExpressionASTNode, IStringFunctionAstNode
    {
        public StringLenExpressionAstNode(IASTNode text, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.LenOperation, startPositionSymbol)
        {
            Text = text;
            Text.SetParent(this);
            AddChild(Text);
        }

        public IASTNode Text { get; set; }

        /// <summary>
        /// Returns Floating rather than String, unlike the other string nodes in this folder.
        /// </summary>
        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.Floating;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Text.Access(visitor);
        }

        /// <summary>
        /// 1 only for another length node whose text operand compares as 1, otherwise 0.
        /// </summary>
        public override int CompareTo(IASTNode? other)
        {
            return other is StringLenExpressionAstNode stringLenExpressionAstNode &&
                Text.CompareTo(stringLenExpressionAstNode.Text) == 1
                    ? 1
                    : 0;
        }
    }
}
