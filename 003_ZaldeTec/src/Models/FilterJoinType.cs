using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZaldeTec.Models;

/// <summary>
/// Тип объединения значений в фильтре
/// </summary>
public enum FilterJoinType
{
    /// <summary>
    /// And
    /// </summary>
    [Description("And")]
    And,
        
    /// <summary>
    /// Or
    /// </summary>
    [Description("Or")]
    Or
}
