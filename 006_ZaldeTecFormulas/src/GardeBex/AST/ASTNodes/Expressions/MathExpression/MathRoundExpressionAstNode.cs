/*
 * Represents a rounding call as a node with a value, a step and an offset as its three children.
 * Literal defaults stand in for an omitted step or offset. Traversal is pre-order. CompareTo
 * returns 1 for an equal round node and 0 otherwise.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression
{
    public sealed class MathRoundExpressionAstNode : ExpressionASTNode, IMathFunctionAstNode
    {
        public MathRoundExpressionAstNode(IASTNode value, IASTNode? step, IASTNode? offset, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.RoundFunction, startPositionSymbol)
        {
            Value = value;
            // When step or offset is null, literals 1.0 and 0.0 are created at startPositionSymbol
            // + 1 and + 2. A call at symbol 20 therefore gets defaults at 21 and 22.
            Step = step ?? new NumberASTNode(1.0, startPositionSymbol + 1);
            Offset = offset ?? new NumberASTNode(0.0, startPositionSymbol + 2);
            AddChild(Value);
            AddChild(Step);
            AddChild(Offset);
        }

        public IASTNode Value { get; set; }

        public IASTNode Step { get; set; }

        public IASTNode Offset { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.Floating;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Value.Access(visitor);
            Step.Access(visitor);
            Offset.Access(visitor);
        }

        /// <summary>
        /// Equality needs the same node type, the same child count and all three operands comparing
        /// as 1. A null other fails the type test and yields 0.
        /// </summary>
        public override int CompareTo(IASTNode? other)
        {
            if (other is MathRoundExpressionAstNode mathRoundExpressionAstNode)
            {
                if (other.Children.Count != Children.Count)
                {
                    return 0;
                }
                return Value.CompareTo(mathRoundExpressionAstNode.Value) == 1 &&
                    Step.CompareTo(mathRoundExpressionAstNode.Step) == 1 &&
                    Offset.CompareTo(mathRoundExpressionAstNode.Offset) == 1
                    ? 1
                    : 0;
            }
            return 0;
        }
    }
}
