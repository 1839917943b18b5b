/*
 * Represents a length function over one text node. The text gets this node as parent and is added
 * as the only child, then visited after it. Unlike the capitalize and left nodes, it reports its
 * node type as Property rather than Function.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringLenExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringLenExpressionAstNode(IASTNode text, int startPositionSymbol) : base(
        ExpressionASTNodeEnum.LenOperation, startPositionSymbol)
    {
        Text = text;
        Text.SetParent(this);
        AddChild(Text);
    }

    public IASTNode Text { get; set; }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.Property;

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
    }

    /// <summary>
    /// Returns 1 only when both nodes are of this type and their texts coincide.
    /// </summary>
    public override int CompareTo(IASTNode? other) => other is StringLenExpressionAstNode otherClass && Text.CompareTo(otherClass.Text) == 1
        ? 1
        : 0;
}
