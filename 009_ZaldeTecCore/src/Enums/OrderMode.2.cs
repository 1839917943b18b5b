namespace ZaldeTec.Core.Enums;

/// <summary>
/// Режим выборки
/// </summary>
public enum OrderMode
{
    /// <summary>
    /// NullsLast takes the next value, 2.
    /// </summary>
    Default = 1,

    /// <summary>
    /// Тип выборки по сложности запроса:
    /// NullsLast
    /// Необходимо для разницы типа выборок
    /// </summary>
    NullsLast
}
