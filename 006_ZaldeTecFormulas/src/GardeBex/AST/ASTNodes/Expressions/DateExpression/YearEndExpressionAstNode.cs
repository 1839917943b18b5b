/*
 * A DateFunction node that takes a date, a period number and a YearFirstMonth value, and it
 * reports the Date type whatever its inputs are. Parts are added as children in that order, and a
 * missing period number stops registration there. A visitor sees the node and then each part that
 * is not null. Comparison needs the same node type and child count before comparing the parts one
 * by one.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;

public sealed class YearEndExpressionAstNode : ExpressionASTNode, IDateFunctionAstNode
{
    public YearEndExpressionAstNode(IASTNode date, IASTNode periodNumber, IASTNode yearFirstMonth, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.DateFunction, startPositionSymbol)
    {
        Date = date;
        PeriodNumber = periodNumber;
        YearFirstMonth = yearFirstMonth;

        AddChild(Date);
        // The parameters are typed non-null, but nulls are still handled. A null PeriodNumber
        // stops child registration, so YearFirstMonth is then not added even if it was given.
        if (PeriodNumber is null)
        {
            return;
        }

        AddChild(PeriodNumber);
        if (YearFirstMonth is null)
        {
            return;
        }

        AddChild(YearFirstMonth);
    }

    public IASTNode Date { get; set; }

    public IASTNode? PeriodNumber { get; set; }

    public IASTNode? YearFirstMonth { get; set; }

    /// <summary>
    /// The result type is always Date, whatever the types of the parts.
    /// </summary>
    public override ASTNodeType GetASTNodeType() => ASTNodeType.Date;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        // Visit order is the node, then Date, PeriodNumber and YearFirstMonth, with any null part
        // skipped.
        Date.Access(visitor);
        PeriodNumber?.Access(visitor);
        YearFirstMonth?.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not YearEndExpressionAstNode otherQuarterEnd)
        {
            return 0;
        }

        // A different child count gives 0 straight away. Otherwise Date, PeriodNumber and
        // YearFirstMonth are compared with their counterparts in that order, and && stops at the
        // first one that does not give 1.
        if (otherQuarterEnd.Children.Count != Children.Count)
        {
            return 0;
        }

        return Date.CompareTo(otherQuarterEnd.Date) == 1 &&
               PeriodNumber?.CompareTo(otherQuarterEnd.PeriodNumber) == 1 &&
               YearFirstMonth?.CompareTo(otherQuarterEnd.YearFirstMonth) == 1
            ? 1
            : 0;
    }
}
