/*
 * A DateFunction node that takes a date, a period number and a YearFirstMonth value, and it
 * reports the Date type whatever its inputs are. It has the same layout as the year-end node:
 * parts are added in order until a null period number, and a visitor sees the node and then each
 * part that is not null. Comparison needs the same node type and child count, then compares the
 * parts one by one.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;

public sealed class YearStartExpressionAstNode : ExpressionASTNode, IDateFunctionAstNode
{
    public YearStartExpressionAstNode(IASTNode date, IASTNode periodNumber, IASTNode yearFirstMonth, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.DateFunction, startPositionSymbol)
    {
        Date = date;
        PeriodNumber = periodNumber;
        YearFirstMonth = yearFirstMonth;

        AddChild(Date);
        // Nulls are handled even though the parameters are typed non-null. A null PeriodNumber
        // ends registration here, so a given YearFirstMonth is not added as a child.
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
    /// The type is always Date, whatever types the parts have.
    /// </summary>
    public override ASTNodeType GetASTNodeType() => ASTNodeType.Date;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        // Parts are visited after the node itself, in the order Date, PeriodNumber,
        // YearFirstMonth, and null parts are skipped.
        Date.Access(visitor);
        PeriodNumber?.Access(visitor);
        YearFirstMonth?.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not YearStartExpressionAstNode otherQuarterStart)
        {
            return 0;
        }

        // Nodes with different child counts return 0 before any part is compared. With equal
        // counts, the parts are compared in order and && stops at the first one not giving 1.
        if (otherQuarterStart.Children.Count != Children.Count)
        {
            return 0;
        }

        return Date.CompareTo(otherQuarterStart.Date) == 1 &&
               PeriodNumber?.CompareTo(otherQuarterStart?.PeriodNumber) == 1 &&
               YearFirstMonth?.CompareTo(otherQuarterStart?.YearFirstMonth) == 1
            ? 1
            : 0;
    }
}
