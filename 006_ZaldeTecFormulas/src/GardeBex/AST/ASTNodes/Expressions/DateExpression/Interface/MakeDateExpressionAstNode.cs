/*
 * Represents a date built from a year plus optional month and day parts, and it always reports the
 * Day type. Parts are added as children and visited in year, month, day order. Comparison first
 * requires the same node type and the same child count, then compares the parts one by one.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;

public sealed class MakeDateExpressionAstNode : ExpressionASTNode, IDateFunctionAstNode
{
    public MakeDateExpressionAstNode(IASTNode year, IASTNode? month, IASTNode? day, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.DateFunction, startPositionSymbol)
    {
        Year = year;
        Month = month;
        Day = day;

        AddChild(Year);
        // Month must be present before Day is added. If Month is null the constructor stops here,
        // so a Day given without a month is kept in the property but is not added as a child.
        if (Month is null)
        {
            return;
        }

        AddChild(Month);
        if (Day is null)
        {
            return;
        }

        AddChild(Day);
    }

    public IASTNode Year { get; set; }

    public IASTNode? Month { get; set; }

    public IASTNode? Day { get; set; }

    /// <summary>
    /// The type is fixed at Day, whatever types the parts have.
    /// </summary>
    public override ASTNodeType GetASTNodeType() => ASTNodeType.Day;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        Year.Access(visitor);
        Month?.Access(visitor);
        Day?.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not MakeDateExpressionAstNode otherMakeDateAstNode)
        {
            return 0;
        }

        // Different child counts give 0 before any part is compared, for example year-month
        // against year-month-day.
        if (otherMakeDateAstNode.Children.Count != Children.Count)
        {
            return 0;
        }

        return Year.CompareTo(otherMakeDateAstNode.Year) == 1 &&
               Month?.CompareTo(otherMakeDateAstNode?.Month) == 1 &&
               Day?.CompareTo(otherMakeDateAstNode?.Day) == 1
            ? 1
            : 0;
    }
}
