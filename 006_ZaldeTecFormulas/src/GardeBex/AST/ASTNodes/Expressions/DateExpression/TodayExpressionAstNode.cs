/*
 * Models a date call that takes no operands. It has no children, always reports
 * BusinessDayInterval as its type, and its visitor pass touches only itself.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using ExpressionASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.ExpressionASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression
{
    public sealed class TodayExpressionAstNode : ExpressionASTNode, Interface.IDateFunctionAstNode
    {
        public TodayExpressionAstNode(int startPositionSymbol)
            : base(ExpressionASTNodeEnum.TodayFunction, startPositionSymbol)
        {
        }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.BusinessDayInterval;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override int CompareTo(IASTNode other)
        {
            // There is nothing to compare, so any two TodayExpressionAstNode instances return 1.
            return other is TodayExpressionAstNode ? 1 : 0;
        }
    }
}
