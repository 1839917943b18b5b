/*
 * Represents a capitalize call on one text operand and reports a String result.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions
{
    public sealed class StringCapitalizeExpressionAstNode : ExpressionASTNode, IStringFunctionAstNode
    {
        public StringCapitalizeExpressionAstNode(IASTNode text, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.CapitalizeOperation, startPositionSymbol)
        {
            Text = text;
            // The text operand is given this node as its parent before it joins the child list.
            // The math nodes in this folder call only AddChild.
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

        /// <summary>
        /// 1 when other is a capitalize node whose text compares as 1, otherwise 0, including for
        /// null.
        /// </summary>
        public override int CompareTo(IASTNode? other)
        {
            return other is StringCapitalizeExpressionAstNode stringCapitalizeExpressionAstNode &&
                Text.CompareTo(stringCapitalizeExpressionAstNode.Text) == 1
                    ? 1
                    : 0;
        }
    }
}
