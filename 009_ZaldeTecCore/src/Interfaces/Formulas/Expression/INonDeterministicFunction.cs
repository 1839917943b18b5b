namespace ZaldeTec.Core.Interfaces.Formulas.Expression;

/// <summary>
/// Marks a formula function whose result can differ between calls with the same arguments (for
/// example the current date), so its results are not cached.
/// </summary>
public interface INonDeterministicFunction
{
}
