/*
 * String function over a text, a delimiter and an optional subfield number, and it always types as
 * String. Each operand is parented to this node and added as a child in that order. When the
 * subfield number is null the constructor stops early, so the node is left with two children.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

public sealed class StringSubfieldExpressionAstNode : ExpressionASTNode, StringFunctionAstNode
{
    public StringSubfieldExpressionAstNode(IASTNode text, IASTNode delimeter, IASTNode? subfieldNumber,
        int startPositionSymbol)
        : base(ExpressionASTNodeEnum.SubfieldOperation, startPositionSymbol)
    {
        Text = text;
        Text.SetParent(this);
        AddChild(Text);

        Delimeter = delimeter;
        Delimeter.SetParent(this);
        AddChild(Delimeter);

        // The early return leaves SubfieldNumber null and nothing beyond text and delimiter
        // registered.
        if (subfieldNumber is null) return;
        SubfieldNumber = subfieldNumber;
        SubfieldNumber.SetParent(this);
        AddChild(SubfieldNumber);
    }

    public IASTNode Text { get; set; }
    public IASTNode Delimeter { get; set; }
    public IASTNode? SubfieldNumber { get; set; }

    public sealed override ASTNodeType GetASTNodeType()
    {
        return ASTNodeType.String;
    }

    public sealed override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Text.Access(visitor);
        Delimeter.Access(visitor);
        // The subfield number is visited only when it was given.
        SubfieldNumber?.Access(visitor);
    }

    public override int CompareTo(IASTNode other)
    {
        // The child count is checked before the node type, so a node whose child count differs
        // never matches, even before its type is looked at.
        if (other.Children.Count != Children.Count) return 0;

        var other1 = other as StringSubfieldExpressionAstNode;
        if (other1 is not null)
            return Text.CompareTo(other1.Text) == 1 && Delimeter.CompareTo(other1.Delimeter) == 1 &&
                   (SubfieldNumber is null || SubfieldNumber.CompareTo(other1.SubfieldNumber!) == 1)
                ? 1
                : 0;
        return 0;
    }
}
