/*
 * Upper-case function node over one text operand. The operand is parented to this node and
 * registered as its child. The node always types as String and matches another upper-case node
 * only when the texts match.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringUpperExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringUpperExpressionAstNode(IASTNode text, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.UpperOperation, startPositionSymbol)
    {
        Text = text;
        // SetParent is called before AddChild, so the operand points back to this node.
        Text.SetParent(this);
        AddChild(Text);
    }

    public IASTNode Text { get; set; }

    public sealed override ASTNodeType GetASTNodeType()
    {
        return ASTNodeType.String;
    }

    public sealed override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // The text operand is visited straight after this node.
        Text.Access(visitor);
    }

    public override int CompareTo(IASTNode other)
    {
        var other1 = other as StringUpperExpressionAstNode;
        if (other1 is not null)
            return Text.CompareTo(other1.Text) == 1 ? 1 : 0;
        return 0;
    }
}
