/*
 * Represents a replace call over three arguments: the text, the substring to find, and its
 * replacement. Each is parented to this node and added as a child in that order. The visitor walks
 * them in the same order after the node itself.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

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
    /// <summary>
    /// Text is the string being searched, FromStringNode is the part to find, and ToStringNode is
    /// what replaces it, following the constructor's argument order.
    /// </summary>
    public IASTNode Text { get; set; }

    public IASTNode FromStringNode { get; set; }

    public IASTNode ToStringNode { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        return ASTNodeType.Type;
    }
    
    #region Visitor
    
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        Text.Access(visitor);
        FromStringNode.Access(visitor);
        ToStringNode.Access(visitor);
    }
    #endregion

    public override int CompareTo(IASTNode other)
    {
        if (other is StringReplaceExpressionAstNode stringCapitalizeExpressionAstNode)
        {
            // All three arguments must match position by position, so swapping the find and
            // replace arguments gives 0.
            return Text.CompareTo(stringCapitalizeExpressionAstNode.Text) == IASTNode.MatchNode &&
                   FromStringNode.CompareTo(stringCapitalizeExpressionAstNode.FromStringNode) == IASTNode.MatchNode &&
                   ToStringNode.CompareTo(stringCapitalizeExpressionAstNode.ToStringNode) == IASTNode.MatchNode
                ? IASTNode.MatchNode
                : 0;
        }

        return 0;
    }
}
