/*
 * An immutable OR connector at a given nesting level. Because the constructor always sets Operator
 * to " OR ", DeepCopy needs only Level to rebuild an equal value.
 */
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public readonly record struct LogicOrExpressionProperties : ILogicExpressionProperties
{
    public IBaseExpressionProperties DeepCopy()
    {
        return new LogicOrExpressionProperties(Level);
    }

    public string Operator { get; }
    public int Level { get; }
    
    /// <summary>
    /// A default instance bypasses this constructor, so its Operator is null and its Level is zero.
    /// </summary>
    public LogicOrExpressionProperties(int level)
    {
        Level = level;
        Operator = " OR ";
    }
    
}
