/*
 * Base for formula expression parts: a read-only Level, plus cloning through ICloneable.
 */
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Core.Interfaces.Formulas.Expression;

public interface IBaseExpressionProperties : ICloneable<IBaseExpressionProperties>
{
    int Level { get; }
}
