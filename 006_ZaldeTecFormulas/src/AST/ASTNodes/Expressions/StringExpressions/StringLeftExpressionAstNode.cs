/*
 * Represents a left-substring call with a text argument and an offset argument. Both get this node
 * as their parent and are added as children in text-then-offset order. That is also the order they
 * are visited after the node itself, and the reported node type is fixed at ASTNodeType.Type.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringLeftExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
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
        return ASTNodeType.Type;
    }
    
    #region Visitor
    
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        
        Text.Access(visitor);
        Offset.Access(visitor);
    }
    #endregion

    public override int CompareTo(IASTNode other)
    {
        if (other is StringLeftExpressionAstNode stringCapitalizeExpressionAstNode)
        {
            // Both the text and the offset must report IASTNode.MatchNode. The && stops at the
            // first mismatch, so the offset is not compared when the texts differ.
            return Text.CompareTo(stringCapitalizeExpressionAstNode.Text) == IASTNode.MatchNode 
                   && Offset.CompareTo(stringCapitalizeExpressionAstNode.Offset) == IASTNode.MatchNode
                ? IASTNode.MatchNode
                : 0;
        }

        return 0;
    }
}
