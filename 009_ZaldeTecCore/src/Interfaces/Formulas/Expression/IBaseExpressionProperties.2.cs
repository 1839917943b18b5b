/*
 * Base for formula expression properties: a nesting Level and a deep copy that returns the base
 * type.
 */
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Core.Interfaces.Formulas.Expression;

public interface IBaseExpressionProperties : ICloneable<IBaseExpressionProperties>
{
    public int Level { get; }
}
