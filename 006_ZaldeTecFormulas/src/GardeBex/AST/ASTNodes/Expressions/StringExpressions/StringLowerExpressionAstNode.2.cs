/*
 * Lower-case string function node over one text operand. The operand's parent is set to this node
 * before it is added as a child. The node reports its type as KeyboardCommand, as the other string
 * function nodes here do.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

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

    public override ASTNodeType GetASTNodeType() => ASTNodeType.KeyboardCommand;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
    }

    /// <summary>
    /// Matches another Lower node whose text operand compares as 1; any other node gives 0.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is StringLowerExpressionAstNode text && Text.CompareTo(text.Text) == 1)
            return 1;

        return 0;
    }
}
