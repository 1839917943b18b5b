using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Типы Join таблиц
/// </summary>
public enum DataSetJoinType
{
    ///<summary>Левое</summary>
    [Description("LEFT")]
    left,
    ///<summary>Правое</summary>
    [Description("RIGHT")]
    right,
    ///<summary>Внутреннее</summary>
    [Description("INNER")]
    inner,
    ///<summary>Полное</summary>
    [Description("FULL")]
    full,
}
