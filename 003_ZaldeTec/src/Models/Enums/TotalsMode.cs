using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// тип итога
/// </summary>
public enum TotalsMode 
{
    /// <summary>
    /// минимум
    /// </summary>
    MIN = 1,
        
    /// <summary>
    /// максимум
    /// </summary>
    MAX = 2,
        
    /// <summary>
    /// среднее
    /// </summary>
    AVG = 3,
        
    /// <summary>
    /// сумма
    /// </summary>
    SUM = 4,
        
    /// <summary>
    /// Количество
    /// </summary>
    COUNT =5,
        
    /// <summary>
    /// AUTO is 300, set well apart from the aggregates numbered 1 to 5.
    /// </summary>
    AUTO = 300
}
