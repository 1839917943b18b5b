/*
 * Immutable value with a formula nesting level and a date kept as unparsed text, both set only by
 * the constructor.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства даты
/// </summary>
public readonly record struct DateExpressionProperties : IDateExpressionProperties
{
    /// <param name="level">Уровень вложенности формул</param>
    /// <param name="date">Дата</param>
    public DateExpressionProperties(int level, string date)
    {
        Level = level;
        Date = date;
    }

    public int Level { get; }

    public string Date { get; }

    /// <summary>
    /// The copy shares the date string reference; .NET strings are immutable, so no deeper copy is
    /// needed.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new DateExpressionProperties(Level, Date);
}
