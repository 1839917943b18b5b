/*
 * Date-building expression made from a year and an optional month and day. It always reports Date
 * as its type, visits the parts that are present in year, month, day order, and matches another
 * such node part by part.
 */
using System.Diagnostics.CodeAnalysis;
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
        // Day is only added when Month exists, so a node given a day but no month has only the
        // year as a child.
        if (Month is null) return;
        AddChild(Month);
        if (Day is null) return;
        AddChild(Day);
    }

    public IASTNode Year { get; set; }
    public IASTNode? Month { get; set; }
    public IASTNode? Day { get; set; }
    
    public override ASTNodeType GetASTNodeType() => ASTNodeType.Date;
    
    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        
        Year.Access(visitor);
        // Absent parts are skipped, so the visitor sees one to three parts after this node.
        Month?.Access(visitor);
        Day?.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not MakeDateExpressionAstNode otherNode) return 0;
        // Differing child counts mean different sets of parts were given, so the nodes cannot
        // match. Otherwise each part is compared with its counterpart.
        if (otherNode.Children.Count != Children.Count) return 0;
        return (Year.CompareTo(otherNode.Year) == 1 
                && Month?.CompareTo(otherNode?.Month) == 1
                && Day?.CompareTo(otherNode?.Day) == 1) 
            ? 1 
            : 0;
    }

}
