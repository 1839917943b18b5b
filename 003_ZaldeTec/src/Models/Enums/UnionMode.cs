using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Union Мode
/// </summary>
public enum UnionMode 
{
    /// <summary>
    /// нестрогий режим
    /// </summary>
    all,
    
    /// <summary>
    /// строгий режим
    /// </summary>
    coincidence
}
