/*
 * Mid string function node taking a text, a start and an optional count. Each given operand gets
 * this node as parent and is added as a child. The node therefore has two children without a count
 * and three with one.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringMidExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringMidExpressionAstNode(IASTNode text, IASTNode start, IASTNode count, int startPositionSymbol) 
        : base(ExpressionASTNodeEnum.MidOperation, startPositionSymbol)
    {
        Text = text;
        Text.SetParent(this);
        AddChild(Text);
        Start = start;
        Start.SetParent(this);
        AddChild(Start);
        // With no count the constructor stops here, leaving Count null and only Text and Start as
        // children.
        if (count is null)
            return;

        Count = count;
        Count.SetParent(this);
        AddChild(count);
    }
    public IASTNode Text { get; set; }
    public IASTNode Start { get; set; }
    public IASTNode? Count { get; set; }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.KeyboardCommand;

    /// <summary>
    /// Visits the node, then text and start, and the count only when one was given.
    /// </summary>
    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
        Start.Access(visitor);
        Count?.Access(visitor);
    }

    /// <summary>
    /// Child counts are compared first, so a mid with a count never matches one without. When both
    /// have three children, the count operands must also compare as 1 along with text and start.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other.Children.Count != Children.Count)
            return 0;

        if (other is StringMidExpressionAstNode text 
            && Text.CompareTo(text.Text) == 1 
            && Start.CompareTo(text.Start) == 1 
            && (Count is null || Count.CompareTo(text.Count) == 1))
            return 1;

        return 0;
    }
}
