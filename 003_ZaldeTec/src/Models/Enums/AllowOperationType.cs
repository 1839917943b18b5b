using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Операции, которые возможны у пользователя по отношению к ресурсу
/// </summary>
/// <remarks>
/// В название свойств перечисления требуется указать их длину(1 или 2). Необходимо для определения значений построчно в таблице AccessRelationship 
/// Пример CASE WHEN (AllowOperation & 1  = 1) THEN true ELSE false END AS read
/// </remarks>
public enum AllowOperationType
{
    /// <summary>
    /// Чтение
    /// </summary>
    [Description("R")]
    Read = 1,

    /// <summary>
    /// Создание
    /// </summary>
    [Description("C")]
    Create = 2,

    /// <summary>
    /// Обновление
    /// </summary>
    [Description("U")]
    Update = 3,

    /// <summary>
    /// Удаление
    /// </summary>
    [Description("D")]
    Delete = 4,

    /// <summary>
    /// Экспортирование
    /// </summary>
    [Description("E")]
    Export = 5,

    /// <summary>
    /// Дублирование
    /// </summary>
    [Description("T")]
    Duplicate = 6,

    /// <summary>
    /// Публикация
    /// </summary>
    [Description("P")]
    Publish = 7,

    /// <summary>
    /// Сменить владельца
    /// </summary>
    [Description("O")]
    ChangeOwner = 8,

    /// <summary>
    /// Экспорт данных
    /// </summary>
    [Description("A")]
    ExportData = 9,
}
