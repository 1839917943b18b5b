/*
 * An immutable AND connector at a given nesting level. DeepCopy rebuilds it from Level alone,
 * because the constructor always sets Operator to the same text.
 */
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public readonly record struct LogicAndExpressionProperties : ILogicExpressionProperties
{
    public IBaseExpressionProperties DeepCopy()
    {
        return new LogicAndExpressionProperties(Level);
    }

    public string Operator { get; }
    public int Level { get; }

    /// <summary>
    /// A default instance skips this constructor, which leaves Operator null and Level zero.
    /// </summary>
    public LogicAndExpressionProperties(int level)
    {
        Level = level;
        Operator = " AND ";
    }
}
