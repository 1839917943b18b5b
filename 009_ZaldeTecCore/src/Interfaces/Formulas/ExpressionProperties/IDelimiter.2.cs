/*
 * One settable Delimiter string.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface IDelimiter
{
    public string Delimiter { get; set; }
}
