/*
 * A record carrying an int Level and a System.Type; DeepCopy returns a new instance built from
 * those two values, so the copy refers to the same Type object.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Also implements ITypedExpressionProperties, which StartCastTypeExpressionProperties does not;
/// record equality compares Level and Type.
/// </summary>
public sealed record EndCastTypeExpressionProperties(int Level, Type Type) : IBaseExpressionProperties, ICloneable<IBaseExpressionProperties>, ITypedExpressionProperties
{
    # region Реализация интерфейса ICloneable

    /// <summary>
    /// Создает копию текущего объекта
    /// </summary>
    /// <returns>Новый объект, копия текущего объекта</returns>
    public IBaseExpressionProperties DeepCopy() => new EndCastTypeExpressionProperties(Level, Type);

    # endregion Реализация интерфейса ICloneable
}
