/*
 * Exposes a read-only expression string and is the base of aggregate value expressions.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IValueExpression
{
    public string Expression { get; }
}
