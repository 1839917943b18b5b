/*
 * Subfield string function node over a text, a Delimeter operand and an optional subfield number.
 * Each operand present is parented to this node and added as a child, giving two or three
 * children. The visitor sees them in that order after the node itself.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringSubfieldExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringSubfieldExpressionAstNode(IASTNode text, IASTNode delimeter, IASTNode subfieldNumber, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.SubfieldOperation, startPositionSymbol)
    {
        Text = text;
        Text.SetParent(this);
        AddChild(Text);
        Delimeter = delimeter;
        Delimeter.SetParent(this);
        AddChild(Delimeter);
        // A null subfield number ends construction here, so SubfieldNumber stays null and the node
        // keeps two children.
        if (subfieldNumber is null)
            return;

        SubfieldNumber = subfieldNumber;
        SubfieldNumber.SetParent(this);
        AddChild(SubfieldNumber);
    }
    public IASTNode Text { get; set; }
    public IASTNode Delimeter { get; set; }
    public IASTNode? SubfieldNumber { get; set; }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.KeyboardCommand;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
        Delimeter.Access(visitor);
        SubfieldNumber?.Access(visitor);
    }

    /// <summary>
    /// Compares child counts first, so nodes with and without a subfield number never match. With
    /// text "a,b", Delimeter "," and number 2, another node matches only if all three of its
    /// operands compare as 1.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other.Children.Count != Children.Count)
            return 0;

        if (other is StringSubfieldExpressionAstNode text
            && Text.CompareTo(text.Text) == 1
            && Delimeter.CompareTo(text.Delimeter) == 1
            && (SubfieldNumber is null || SubfieldNumber.CompareTo(text.SubfieldNumber) == 1))
            return 1;

        return 0;
    }
}
