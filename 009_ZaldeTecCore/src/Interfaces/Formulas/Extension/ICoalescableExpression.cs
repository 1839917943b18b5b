namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

/// <summary>
/// Интерфейс выражений, методы расчета которых предполагают возможность группировки ("сложсения" строк результата выполнения запроса)
/// </summary>
public interface ICoalescableExpression
{
    /// <summary>
    /// <para>Поле, свидетельствующее о необходимости группировки.</para>
    /// <para>Например, необходимо сгруппировать расчитанное поле в разрезе поля X</para>
    /// </summary>
    public bool Coalescable { get; set; }
}
