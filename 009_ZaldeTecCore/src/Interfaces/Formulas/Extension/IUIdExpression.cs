/*
 * Exposes a read-only unsigned 64-bit UId for an expression.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IUIdExpression
{
    public ulong UId { get; }
}
