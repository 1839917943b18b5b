/*
 * Round function node over a value, a step and an offset. A missing step or offset defaults to the
 * number node 1 or 0, so the constructor always adds three children. Comparison requires all three
 * to match.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;

public sealed class MathRoundExpressionAstNode : ExpressionASTNode
{
    public MathRoundExpressionAstNode(IASTNode value, IASTNode step, IASTNode offset, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.RoundFunction, startPositionSymbol)
    {
        Value = value;
        // The default step and offset get positions one and two past the function's start. With a
        // start of 7 they sit at 8 and 9.
        Step = step ?? new NumberASTNode(1, startPositionSymbol + 1);
        Offset = offset ?? new NumberASTNode(0, startPositionSymbol + 2);
        AddChild(Value);
        AddChild(Step);
        AddChild(Offset);

    }
    /// <summary>
    /// Reassigning these properties leaves Children unchanged, so it keeps the constructor's nodes.
    /// Access and CompareTo read the properties.
    /// </summary>
    public IASTNode Value { get; set; }
    public IASTNode Step { get; set; }
    public IASTNode Offset { get; set; }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.MathFunction;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Value.Access(visitor);
        Step.Access(visitor);
        Offset.Access(visitor);
    }

    /// <summary>
    /// Returns 1 only for another Round node with the same child count whose value, step and offset
    /// each compare as 1. Anything else gives 0.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is MathRoundExpressionAstNode math)
        {
            if (math.Children.Count != Children.Count)
                return 0;
            if (Value.CompareTo(math.Value) == 1
                && Step.CompareTo(math.Step) == 1
                && Offset.CompareTo(math.Offset) == 1)
                return 1;
        }

        return 0;
    }
}
