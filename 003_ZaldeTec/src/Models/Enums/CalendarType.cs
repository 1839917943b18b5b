using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Перечень возможных значений календаря
/// </summary>
public enum CalendarType 
{
    /// <summary>
    /// Установлены руками
    /// </summary>
    Manual = 0,
    
    /// <summary>
    /// Определены по времени
    /// </summary>
    Field = 1
}
