/*
 * Represents an absolute-value call as a node with a single child, the value. It reports its type
 * as Numeric, while the ceiling, floor, round and mod nodes report Floating.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression
{
    public sealed class MathFabsExpressionAstNode : ExpressionASTNode, IMathFunctionAstNode
    {
        public MathFabsExpressionAstNode(IASTNode value, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.FabsFunction, startPositionSymbol)
        {
            Value = value;
            AddChild(Value);
        }

        public IASTNode Value { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.Numeric;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            // The node itself is visited before its value operand, so a visitor meets the call
            // first.
            visitor.Visit(this);
            Value.Access(visitor);
        }

        /// <summary>
        /// Gives 1 only for another absolute-value node whose child count matches and whose value
        /// compares as 1. Null or a different node type gives 0.
        /// </summary>
        public override int CompareTo(IASTNode? other)
        {
            if (other is MathFabsExpressionAstNode mathFabsExpressionAstNode)
            {
                if (other.Children.Count != Children.Count)
                {
                    return 0;
                }
                return Value.CompareTo(mathFabsExpressionAstNode.Value) == 1 ? 1 : 0;
            }
            return 0;
        }
    }
}
