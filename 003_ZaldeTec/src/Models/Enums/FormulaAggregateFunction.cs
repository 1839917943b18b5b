namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип SQL-агрегатной функции, используемой в формуле для запроса
/// </summary>
public enum FormulaAggregateFunction
{
    /// <summary>
    /// Отсутствует
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Стандартная агрегатная функция
    /// </summary>
    SqlAggregate = 1,
    
    /// <summary>
    /// Функция GetSelectedCount
    /// </summary>
    GetSelectedCount = 2,
}
