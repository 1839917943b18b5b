/*
 * Represents a replace call with three required operands: the text, the string to find and the
 * replacement. Each operand is given this node as its parent and added as a child in that order.
 * The visitor walks the node first and then the three operands in the same order.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions
{
    public sealed class StringReplaceExpressionAstNode : ExpressionASTNode, IStringFunctionAstNode
    {
        public StringReplaceExpressionAstNode(IASTNode text, IASTNode fromString, IASTNode toString, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.ReplaceOperation, startPositionSymbol)
        {
            Text = text;
            Text.SetParent(this);
            AddChild(Text);
            FromStringNode = fromString;
            FromStringNode.SetParent(this);
            AddChild(FromStringNode);
            ToStringNode = toString;
            ToStringNode.SetParent(this);
            AddChild(ToStringNode);
        }

        public IASTNode Text { get; set; }

        public IASTNode FromStringNode { get; set; }

        public IASTNode ToStringNode { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.String;
        }

        /// <summary>
        /// Operand order in the walk matches the constructor: text, then the find string, then the
        /// replacement.
        /// </summary>
        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Text.Access(visitor);
            FromStringNode.Access(visitor);
            ToStringNode.Access(visitor);
        }

        /// <summary>
        /// All three operands must compare as 1 against their counterparts in another replace node.
        /// There is no child-count check. Any mismatch, null or other node type gives 0.
        /// </summary>
        public override int CompareTo(IASTNode? other)
        {
            return other is StringReplaceExpressionAstNode stringReplaceExpressionAstNode &&
                Text.CompareTo(stringReplaceExpressionAstNode.Text) == 1 &&
                FromStringNode.CompareTo(stringReplaceExpressionAstNode.FromStringNode) == 1 &&
                ToStringNode.CompareTo(stringReplaceExpressionAstNode.ToStringNode) == 1
                    ? 1
                    : 0;
        }
    }
}
