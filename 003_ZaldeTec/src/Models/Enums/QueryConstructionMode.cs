using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Режим построения запроса
/// </summary>
public enum QueryConstructionMode
{
    /// <summary>
    /// Данные из таблицы
    /// </summary>
    Table,

    /// <summary>
    /// Данные построены по модели
    /// </summary>
    Model,

    /// <summary>
    /// Использовать для предпросмотра, но данные по модели
    /// </summary>
    ModelTablePreview,
}
