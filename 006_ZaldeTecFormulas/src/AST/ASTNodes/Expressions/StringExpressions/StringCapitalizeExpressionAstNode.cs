/*
 * Represents a capitalize call on one text argument. The argument gets this node as its parent,
 * becomes its only child and is visited after it. GetASTNodeType always returns ASTNodeType.Type
 * rather than asking TypeVisitor.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringCapitalizeExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringCapitalizeExpressionAstNode(IASTNode text, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.CapitalizeOperation, startPositionSymbol)
    {
        Text = text;

        Text.SetParent(this);
        AddChild(Text);
    }
    
    public IASTNode Text { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        return ASTNodeType.Type;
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
        if (other is StringCapitalizeExpressionAstNode stringCapitalizeExpressionAstNode)
        {
            // Matches when the other node is also a capitalize call and its text argument reports
            // IASTNode.MatchNode; any other result gives 0.
            return Text.CompareTo(stringCapitalizeExpressionAstNode.Text) == IASTNode.MatchNode
                ? IASTNode.MatchNode
                : 0;
        }

        return 0;
    }
}
