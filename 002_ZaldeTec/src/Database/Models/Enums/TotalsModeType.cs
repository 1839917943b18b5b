using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.Enums;


/// <summary>
/// Перечень типов итогов
/// </summary>
public enum TotalsModeType
{
    /// <summary>
    /// По полю
    /// </summary>
    Field,

    /// <summary>
    /// По графу
    /// </summary>
    All
}
