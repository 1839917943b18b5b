/*
 * Models a month-end call with a required date and an optional period number. The period operand
 * becomes a child only when it is supplied. The node always reports DayInterval as its type. It
 * visits the date before the period. CompareTo first rejects nodes whose child count differs.
 */
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using ExpressionASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.ExpressionASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression
{
    public sealed class MonthEndExpressionAstNode : ExpressionASTNode, Interface.IDateFunctionAstNode
    {
        /// <summary>
        /// With no period number the child list holds just Date, giving a Children.Count of 1. When
        /// one is supplied the count is 2.
        /// </summary>
        public MonthEndExpressionAstNode(IASTNode date, IASTNode? periodNumber, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.DateFunction, startPositionSymbol)
        {
            Date = date;
            PeriodNumber = periodNumber;
            AddChild(Date);
            if (PeriodNumber != null)
                AddChild(PeriodNumber);
        }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.DayInterval;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Date.Access(visitor);
            PeriodNumber?.Access(visitor);
        }

        public IASTNode Date { get; set; }

        public IASTNode PeriodNumber { get; set; }

        public override int CompareTo(IASTNode other)
        {
            // The counts must agree, then Date and PeriodNumber must each report 1 against their
            // counterparts.
            return other is MonthEndExpressionAstNode o
                ? o.Children.Count != this.Children.Count
                    ? 0
                    : Date.CompareTo(o.Date) == 1 &&
                      PeriodNumber?.CompareTo(o.PeriodNumber) == 1
                        ? 1
                        : 0
                : 0;
        }
    }
}
