/*
 * Represents a left-substring function built from a text node and an offset node. Each operand
 * gets this node as parent and is added as a child, text first and offset second. Traversal
 * follows that same order. Coincidence requires both operands to coincide in position.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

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
        => ASTNodeType.Function;

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
        Offset.Access(visitor);
    }

    /// <summary>
    /// Both checks must give 1. If the texts match but the offsets differ, the result is 0.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is StringLeftExpressionAstNode otherClass && Text.CompareTo(otherClass.Text) == 1 && Offset.CompareTo(otherClass.Offset) == 1
            ? 1
            : 0;
}
