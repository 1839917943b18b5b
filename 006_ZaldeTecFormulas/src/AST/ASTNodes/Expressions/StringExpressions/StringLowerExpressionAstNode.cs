/*
 * Represents a lower-casing call on one text argument. The argument is parented to this node,
 * registered as its only child and visited after it.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringLowerExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringLowerExpressionAstNode(IASTNode text, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.LowerOperation, startPositionSymbol)
    {
        Text = text;

        Text.SetParent(this);
        AddChild(Text);
    }
    
    public IASTNode Text { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        // The type is fixed at ASTNodeType.Type, not resolved through TypeVisitor.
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
        if (other is StringLowerExpressionAstNode stringCapitalizeExpressionAstNode)
        {
            // Two lower-casing calls match exactly when their text arguments report
            // IASTNode.MatchNode; otherwise the result is 0.
            return Text.CompareTo(stringCapitalizeExpressionAstNode.Text) == IASTNode.MatchNode
                ? IASTNode.MatchNode
                : 0;
        }

        return 0;
    }
}
