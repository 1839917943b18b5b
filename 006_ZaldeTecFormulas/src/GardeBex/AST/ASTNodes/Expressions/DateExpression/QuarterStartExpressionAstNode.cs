/*
 * Models a quarter-start call with a date, a period number and an optional first month of the
 * year. Children are built in the same nested way as the quarter-end node. The type is always
 * DayInterval. Traversal is pre-order, and comparison needs matching child counts and a match on
 * every operand.
 */
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using ExpressionASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.ExpressionASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression
{
    public sealed class QuarterStartExpressionAstNode : ExpressionASTNode, Interface.IDateFunctionAstNode
    {
        /// <summary>
        /// The child list grows as Date, then PeriodNumber when non-null, then YearFirstMonth only
        /// if PeriodNumber was added. For example, a null PeriodNumber with a given YearFirstMonth
        /// still leaves one child.
        /// </summary>
        public QuarterStartExpressionAstNode(IASTNode date, IASTNode periodNumber, IASTNode? yearFirstMonth, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.DateFunction, startPositionSymbol)
        {
            Date = date;
            PeriodNumber = periodNumber;
            YearFirstMonth = yearFirstMonth;
            AddChild(Date);
            if (PeriodNumber != null)
            {
                AddChild(PeriodNumber);
                if (YearFirstMonth != null)
                    AddChild(YearFirstMonth);
            }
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
            YearFirstMonth?.Access(visitor);
        }

        public IASTNode Date { get; set; }

        public IASTNode? PeriodNumber { get; set; }

        public IASTNode? YearFirstMonth { get; set; }

        public override int CompareTo(IASTNode other)
        {
            // A child count mismatch gives 0. Otherwise all three operands must each report 1 for
            // the result to be 1.
            return other is QuarterStartExpressionAstNode o
                ? o.Children.Count != this.Children.Count
                    ? 0
                    : Date.CompareTo(o.Date) == 1 &&
                      PeriodNumber?.CompareTo(o?.PeriodNumber) == 1 &&
                      YearFirstMonth?.CompareTo(o?.YearFirstMonth) == 1
                        ? 1
                        : 0
                : 0;
        }
    }
}
