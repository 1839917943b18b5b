using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип поля, используемого в запросе
/// </summary>
public enum ExpressionType
{
    /// <summary>
    /// Не определен
    /// </summary>
    None,
    
    /// <summary>
    /// Измерение
    /// </summary>
    Dimension,
            
    /// <summary>
    /// Константа
    /// </summary>
    Simple,
    
    /// <summary>
    /// setAnalyse
    /// </summary>
    SetAnalyse,

    /// <summary>
    /// any
    /// </summary>
    Any,

    /// <summary>
    /// Число
    /// </summary>
    Number,
    
    /// <summary>
    /// Функция
    /// </summary>
    Function,
    
    /// <summary>
    /// Математическая операция
    /// </summary>
    MathOperation
}
