/*
 * Right string function node over a text and an offset, both required. Each is parented to this
 * node and added as a child in that order, and the node reports its type as KeyboardCommand.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringRightExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringRightExpressionAstNode(IASTNode text, IASTNode offset, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.RightOperation, startPositionSymbol)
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

    public override ASTNodeType GetASTNodeType() => ASTNodeType.KeyboardCommand;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
        Offset.Access(visitor);
    }

    /// <summary>
    /// Matches only another Right node whose text and offset each compare as 1, so equal texts with
    /// different offsets give 0.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is StringRightExpressionAstNode text
            && Text.CompareTo(text.Text) == 1
            && Offset.CompareTo(text.Offset) == 1)
            return 1;

        return 0;
    }
}
