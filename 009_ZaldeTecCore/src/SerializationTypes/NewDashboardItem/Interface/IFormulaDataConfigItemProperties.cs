/*
 * JSON shape of a formula data config item: id and title, formula text and an SQL mode flag.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

public interface IFormulaDataConfigItemProperties
    : IIdProperty,
        ITitle
{
    /// <summary>
    /// Формула для вычисляемых полей
    /// </summary>
    [JsonPropertyName("formula")]
    string? Formula { get; set; }
    
    /// <summary>
    /// Non-nullable, so when the JSON has no isSqlMode value it deserializes as false.
    /// </summary>
    [JsonPropertyName("isSqlMode")]
    bool IsSqlMode { get; set; }
}
