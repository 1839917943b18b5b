/*
 * Wraps typed .NET values as Expr values; every number enters as a double, including integer
 * values.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public interface IBasicDataTypesExpressionBuilder
{
    public Expr Number(double value);
    public Expr String(string value);
    public Expr DateTime(DateTime value);
    public Expr Date(DateOnly value);
    public Expr Time(TimeOnly value);
    public Expr Boolean(bool value);
}
