namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;

/// <summary>
/// Marks the nodes of the date functions (Date, Today, Now, AddMonths, AddYears, MakeDate, MonthStart, ...), so that
/// a visitor can tell whether a node stands under a date function.
/// </summary>
public interface IDateFunctionAstNode
{
}
