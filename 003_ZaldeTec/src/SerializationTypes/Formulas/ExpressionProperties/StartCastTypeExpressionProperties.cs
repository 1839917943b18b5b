/*
 * A record carrying an int Level and a System.Type; DeepCopy returns a new instance built from
 * those two values, so the Type object is shared.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Unlike EndCastTypeExpressionProperties, this record does not implement
/// ITypedExpressionProperties.
/// </summary>
public sealed record StartCastTypeExpressionProperties(int Level, Type Type)
    : IBaseExpressionProperties, ICloneable<IBaseExpressionProperties>
{
    # region Реализация интерфейса ICloneable

    /// <summary>
    /// Создает копию текущего объекта
    /// </summary>
    /// <returns>Новый объект, копия текущего объекта</returns>
    public IBaseExpressionProperties DeepCopy() => new StartCastTypeExpressionProperties(Level, Type);

    # endregion Реализация интерфейса ICloneable
}
