using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Перечень возможных значений позиции для redaction поля(представление в качестве маски заменяемого результата)
/// </summary>
public enum ReductionFieldPosition
{
    /// <summary>
    /// Левое поле должно оставаться открытым
    /// </summary>
    Left,

    /// <summary>
    /// Правое поле должно оставаться открытым
    /// </summary>
    Right,
}
