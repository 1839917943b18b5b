/*
 * Floor function node over a value, a step and an offset. A null step becomes the number node 1
 * and a null offset becomes 0, so three children are always added. The visitor then sees the node,
 * value, step and offset in that order.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;

public sealed class MathFloorExpressionAstNode : ExpressionASTNode
{
    public MathFloorExpressionAstNode(IASTNode value, IASTNode step, IASTNode offset, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.FloorFunction, startPositionSymbol)
    {
        Value = value;
        // The defaults are placed one and two positions past the start. For example, a floor at
        // position 4 gets a step at 5 and an offset at 6.
        Step = step ?? new NumberASTNode(1, startPositionSymbol + 1);
        Offset = offset ?? new NumberASTNode(0, startPositionSymbol + 2);
        AddChild(Value);
        AddChild(Step);
        AddChild(Offset);

    }
    /// <summary>
    /// Setting these properties later leaves Children unchanged, so it keeps the nodes passed at
    /// construction. Access and CompareTo read the properties.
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
    /// Matches only another Floor node with the same child count whose three operands each compare
    /// as 1, checked pairwise in order.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is MathFloorExpressionAstNode math)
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
