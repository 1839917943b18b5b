namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

/// <summary>
/// Marks a constant of a formula (True, False, Null).
/// </summary>
public interface IConstantExpression : ZaldeTec.Core.Interfaces.Formulas.Expression.IBaseExpressionProperties
{
}
