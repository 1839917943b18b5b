/*
 * Trim string function node over one text operand. The operand is given this node as parent and
 * added as the only child, and the node reports its type as KeyboardCommand.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringTrimExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringTrimExpressionAstNode(IASTNode text, int startPositionSymbol) : base(ExpressionASTNodeEnum.TrimOperation, startPositionSymbol)
    {
        Text = text;
        Text.SetParent(this);
        AddChild(Text);
    }
    public IASTNode Text { get; set; }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.KeyboardCommand;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
    }

    /// <summary>
    /// Matches another Trim node whose text operand compares as 1; any other node gives 0.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is StringTrimExpressionAstNode text
            && Text.CompareTo(text.Text) == 1)
            return 1;
        return 0;
    }
}
