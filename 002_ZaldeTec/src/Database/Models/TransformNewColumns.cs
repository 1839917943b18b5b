using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.Function;

namespace ZaldeTec.Database.Models;

/// <summary>
///     Описывает новые колонки, которые нужно вычислить с помощью формул.
/// </summary>
/// <param name="NewName">Имя новой колонки, которая будет вычислена.</param>
/// <param name="ColumnName">Имя колонки для поиска.</param>
/// <param name="AggregateFunction">Название функции, которая будет использоваться для обработки колонки.</param>
public sealed record TransformNewColumns
{
    /// <summary>
    /// Null names are omitted from output rather than written as null.
    /// </summary>
    [JsonPropertyName("new_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NewName { get; set; }

    [JsonPropertyName("column_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ColumnName { get; set; }

    /// <summary>
    /// Left out of the JSON when it equals the enum's zero value, so a missing func key reads back
    /// as that same default.
    /// </summary>
    [JsonPropertyName("func")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public FunctionType AggregateFunction { get; set; }
}
