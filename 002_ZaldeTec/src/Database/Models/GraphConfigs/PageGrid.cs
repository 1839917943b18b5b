/*
 * Holds page grid settings; HeightRow and CountColumns carry explicit snake_case JSON names,
 * unlike Color and Enabled.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.GraphConfigs;

/// <summary>
/// Настройки сетки на странице.
/// </summary>
[Obsolete("Удалить вместе с задействованными миграциями примерно в 1.35, когда все клиенты перейдут на 1.32.")]
public sealed class PageGrid
{
    /// <summary>
    /// Nullable with no initializer, so it may be null.
    /// </summary>
    public string? Color { get; set; }

    public bool Enabled { get; set; }

    [JsonPropertyName("height_row")]
    public int HeightRow { get; set; }

    [JsonPropertyName("count_columns")]
    public int CountColumns { get; set; }
}
