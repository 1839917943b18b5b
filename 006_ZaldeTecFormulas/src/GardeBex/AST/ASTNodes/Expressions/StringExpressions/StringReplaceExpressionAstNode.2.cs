/*
 * Replace string function node with three required operands: the text, the from-string and the
 * to-string. Each is parented to this node and added as a child in that order.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringReplaceExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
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

    public override ASTNodeType GetASTNodeType() => ASTNodeType.KeyboardCommand;

    /// <summary>
    /// Visits this node, then text, from-string and to-string, the same order as the children.
    /// </summary>
    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
        FromStringNode.Access(visitor);
        ToStringNode.Access(visitor);
    }

    /// <summary>
    /// Matches only another Replace node whose three operands each compare as 1, checked pairwise
    /// in order. There is no child-count check, since the constructor always adds all three.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is StringReplaceExpressionAstNode text 
            && Text.CompareTo(text.Text) == 1
            && FromStringNode.CompareTo(text.FromStringNode) == 1
            && ToStringNode.CompareTo(text.ToStringNode) == 1
            )
            return 1;

        return 0;
    }
}
