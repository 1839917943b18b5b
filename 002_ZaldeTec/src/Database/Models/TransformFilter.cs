using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Database.Models;

/// <param name="ColumnAlias">Псевдоним колонки.</param>
/// <param name="ColumnName">Имя колонки.</param>
/// <param name="FilterType">Тип фильтра (например, Filter, Select).</param>
/// <param name="Values">Значения ИЛИ колонки с которой будет выполняться join действие.</param>
/// <param name="Join">Тип связи для сравнения колонок.</param>
/// <param name="ColumnType">Тип данных выбранной колонки.</param>
public sealed record TransformFilter
{
    [JsonPropertyName("column_alias")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ColumnAlias { get; set; }

    /// <summary>
    /// Required is checked by data-annotation validation, not by the JSON reader.
    /// </summary>
    [Required]
    [JsonPropertyName("column_name")]
    public string ColumnName { get; set; } = null!;

    /// <summary>
    /// Read and written as the member name, so an unknown name fails deserialization.
    /// </summary>
    [Required]
    [JsonPropertyName("filter_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FilterType FilterType { get; set; }

    /// <summary>
    /// Unlike the alias, a null list is still written, as an explicit null.
    /// </summary>
    [JsonPropertyName("values")]
    public List<string>? Values { get; set; } = null!;


    /// <summary>
    /// Null means no join; it is written as null, not omitted.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("join")]
    public JoinType? Join { get; set; }

    [JsonPropertyName("column_type")]
    public int ColumnType { get; set; }
}
