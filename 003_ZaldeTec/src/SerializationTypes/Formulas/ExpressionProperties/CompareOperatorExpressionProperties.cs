using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <param name="Operator">Оператор полей</param>
public readonly record struct CompareOperatorExpressionProperties(string Operator, int Level)
    : ICompareOperatorExpressionProperties
{
    # region Реализация интерфейса ICloneable

    /// <summary>
    /// Создает копию текущего объекта
    /// </summary>
    /// <returns>Новый объект, копия текущего объекта</returns>
    public Core.Interfaces.Formulas.Expression.IBaseExpressionProperties DeepCopy() => new CompareOperatorExpressionProperties(Operator, Level);

    # endregion Реализация интерфейса ICloneable

    /// <summary>
    /// Declaring Level explicitly replaces the positional init accessor, so Level is read-only and
    /// cannot be changed in a with expression, unlike Operator.
    /// </summary>
    public int Level { get; } = Level;
}
