namespace ZaldeTec.Core.Interfaces.Formulas.Expression;

/// <summary>
/// Marks a formula element that aggregates distinct values only.
/// </summary>
public interface IDistinctExpression
{
}
