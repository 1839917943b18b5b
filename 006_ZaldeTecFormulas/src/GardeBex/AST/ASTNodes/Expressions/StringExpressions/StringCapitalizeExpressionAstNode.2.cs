/*
 * Represents a capitalize function over one text node. The text is given this node as its parent
 * and is also added as a child. Traversal visits the text after the node. Coincidence recurses
 * into the text.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringCapitalizeExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringCapitalizeExpressionAstNode(IASTNode text, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.CapitalizeOperation, startPositionSymbol)
    {
        Text = text;
        // The parent link is set explicitly before AddChild, so the text points back to this node
        // either way.
        Text.SetParent(this);
        AddChild(Text);
    }

    public IASTNode Text { get; set; }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.Function;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
    }

    /// <summary>
    /// Returns 1 only when both nodes are of this type and their texts coincide.
    /// </summary>
    public override int CompareTo(IASTNode? other) => 
        other is StringCapitalizeExpressionAstNode otherClass && Text.CompareTo(otherClass.Text) == 1
            ? 1
            : 0;
}
