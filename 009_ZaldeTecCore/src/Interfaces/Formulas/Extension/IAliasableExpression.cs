/*
 * Settable alias string for an expression; field-selection expressions extend it.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IAliasableExpression
{
    public string AliasExpression { get; set; }
}
