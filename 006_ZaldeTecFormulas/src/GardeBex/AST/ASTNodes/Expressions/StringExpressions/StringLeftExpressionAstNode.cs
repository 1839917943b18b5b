/*
 * Represents a left-substring call with a text operand and an offset operand, both required. Each
 * operand is given this node as its parent and then added as a child, text first. The result type
 * is String.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions
{
    public sealed class StringLeftExpressionAstNode : ExpressionASTNode, IStringFunctionAstNode
    {
        public StringLeftExpressionAstNode(IASTNode text, IASTNode offset, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.LeftOperation, startPositionSymbol)
        {
            Text = text;
            Text.SetParent(this);
            AddChild(Text);
            Offset = offset;
            Offset.SetParent(this);
            AddChild(Offset);
        }

        public IASTNode Text { get; set; }

        public IASTNode Offset { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.String;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Text.Access(visitor);
            Offset.Access(visitor);
        }

        /// <summary>
        /// Gives 1 when other is a left-substring node and both text and offset compare as 1. No
        /// child-count check is made. Null or another node type gives 0.
        /// </summary>
        public override int CompareTo(IASTNode? other)
        {
            return other is StringLeftExpressionAstNode stringLeftExpressionAstNode &&
                Text.CompareTo(stringLeftExpressionAstNode.Text) == 1 &&
                Offset.CompareTo(stringLeftExpressionAstNode.Offset) == 1
                    ? 1
                    : 0;
        }
    }
}
