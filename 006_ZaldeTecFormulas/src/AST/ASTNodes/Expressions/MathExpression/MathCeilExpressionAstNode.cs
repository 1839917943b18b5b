/*
 * Ceiling function node over a value with an optional step and offset. A missing step or offset is
 * filled with a literal 1 or 0, so Step and Offset are set after construction and the visitor and
 * comparison can use them without null checks. The children are value, step and offset, in that
 * order.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.MathExpression;

public sealed class MathCeilExpressionAstNode : ExpressionASTNode
{
    public MathCeilExpressionAstNode(IASTNode value, IASTNode? step, IASTNode? offset,
        int startPositionSymbol)
        : base(ExpressionASTNodeEnum.CeilFunction, startPositionSymbol)
    {
        Value = value;
        // The default literals take positions one and two past the function start. For example, a
        // call at position 10 gets its step at 11 and its offset at 12.
        Step = step ?? new NumberASTNode(1, startPositionSymbol + 1);
        Offset = offset ?? new NumberASTNode(0, startPositionSymbol + 2);

        AddChild(Value);
        AddChild(Step);
        AddChild(Offset);
    }

    public IASTNode Value { get; set; }
    public IASTNode Step { get; set; }
    public IASTNode Offset { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        // Always Numeric, whatever the operand types.
        return ASTNodeType.Numeric;
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Value.Access(visitor);
        Step.Access(visitor);
        Offset.Access(visitor);
    }

    public override int CompareTo(IASTNode other)
    {
        var other1 = other as MathCeilExpressionAstNode;
        if (other1 is not null)
        {
            // A differing child count rules out a match before the operands are compared.
            if (other1.Children.Count != Children.Count) return 0;
            // All three operands must return 1. Because omitted arguments were replaced by
            // literals, an omitted step is compared as the literal 1.
            return Value.CompareTo(other1.Value) == 1 && Step.CompareTo(other1.Step) == 1 && Offset.CompareTo(
                other1.Offset) == 1
                ? 1
                : 0;
        }

        return 0;
    }
}
