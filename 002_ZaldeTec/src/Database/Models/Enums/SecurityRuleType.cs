using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.Enums;

/// <summary>
/// Тип правила безопасности
/// </summary>
public enum SecurityRuleType
{
    /// <summary>
    /// По умолчанию
    /// </summary>
    [Description("Default")]
    Default,
    
    /// <summary>
    /// Указанное правило
    /// </summary>
    [Description("Custom")]
    Custom,
}
