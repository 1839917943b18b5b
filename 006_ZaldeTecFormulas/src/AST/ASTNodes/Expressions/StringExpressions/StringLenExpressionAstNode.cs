/*
 * Represents a length call on one text argument. The argument is parented to this node, made its
 * only child and visited after it.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringLenExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringLenExpressionAstNode(IASTNode text, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.LenOperation, startPositionSymbol)
    {
        
        Text = text;

        Text.SetParent(this);
        AddChild(Text);
    }
    
    public IASTNode Text { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        // Unlike the other string calls in this group, this one reports ASTNodeType.StringLen as
        // its type.
        return ASTNodeType.StringLen;
    }
    
    #region Visitor
    
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        
        Text.Access(visitor);
    }
    #endregion

    public override int CompareTo(IASTNode other)
    {
        if (other is StringLenExpressionAstNode stringCapitalizeExpressionAstNode)
        {
            // A match depends only on the text argument matching; anything else gives 0.
            return Text.CompareTo(stringCapitalizeExpressionAstNode.Text) == IASTNode.MatchNode
                ? IASTNode.MatchNode
                : 0;
        }

        return 0;
    }
}
