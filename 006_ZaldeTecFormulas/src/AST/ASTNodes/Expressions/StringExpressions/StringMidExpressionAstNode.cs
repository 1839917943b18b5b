/*
 * Represents a mid-substring call with a text, a start position and an optional count. Children
 * are added as text, then start, then the count only when one is given, so the child list has two
 * or three entries. Visiting follows that same order.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringMidExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringMidExpressionAstNode(IASTNode text, IASTNode start, IASTNode? count, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.MidOperation, startPositionSymbol)
    {
        Text = text;

        Text.SetParent(this);
        AddChild(Text);

        Start = start;

        Start.SetParent(this);
        AddChild(Start);

        // A null count ends the constructor here, leaving Count null and only two children.
        if (count == null) return;
        Count = count;

        Count.SetParent(this);
        AddChild(count);
    }
    
    public IASTNode Text { get; set; }

    public IASTNode Start { get; set; }

    public IASTNode? Count { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        return ASTNodeType.Type;
    }
    
    #region Visitor
    
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        
        Text.Access(visitor);
        Start.Access(visitor);
        Count?.Access(visitor);
    }
    #endregion

    public override int CompareTo(IASTNode other)
    {
        // Differing child counts fail before the type check, so a call with a count never matches
        // one without. When both lack a count, Count?.CompareTo gives null and ?? turns it into
        // MatchNode, so only the text and start decide.
        if (other.Children.Count != Children.Count)
        {
            return 0;
        }

        if (other is StringMidExpressionAstNode stringCapitalizeExpressionAstNode)
        {
            return Text.CompareTo(stringCapitalizeExpressionAstNode.Text) == IASTNode.MatchNode &&
                   Start.CompareTo(stringCapitalizeExpressionAstNode.Start) == IASTNode.MatchNode &&
                   (Count?.CompareTo(stringCapitalizeExpressionAstNode.Count) ?? IASTNode.MatchNode) == IASTNode.MatchNode
                ? IASTNode.MatchNode
                : 0;
        }

        return 0;
    }
}
