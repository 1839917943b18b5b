/*
 * Models a current-moment call with an optional timer-mode operand. Without that operand the node
 * has no children. The type is left to TypeVisitor. Comparison first checks that both nodes have
 * the same child count and only then compares their timer modes.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using ExpressionASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.ExpressionASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression
{
    public sealed class NowExpressionAstNode : ExpressionASTNode, Interface.IDateFunctionAstNode
    {
        public NowExpressionAstNode(IASTNode? timerMode, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.DateFunction, startPositionSymbol)
        {
            // TimerMode becomes a child only when supplied, so Children.Count is 0 or 1.
            TimerMode = timerMode;
            if (TimerMode != null)
                AddChild(TimerMode);
        }

        public override ASTNodeType GetASTNodeType()
        {
            // The result type is worked out by TypeVisitor from this node, not fixed here.
            return TypeVisitor.GetASTNodeType(this);
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            TimerMode?.Access(visitor);
        }

        public IASTNode TimerMode { get; set; }

        public override int CompareTo(IASTNode other)
        {
            // Equal child counts are required first, then the timer modes must report 1.
            return other is NowExpressionAstNode o
                ? o.Children.Count != this.Children.Count
                    ? 0
                    : TimerMode?.CompareTo(o.TimerMode) == 1
                        ? 1
                        : 0
                : 0;
        }
    }
}
